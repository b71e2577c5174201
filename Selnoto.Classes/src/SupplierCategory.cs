/*
 * Defines the supplier category record and the two types other records use to refer to it. The
 * lookup lists categories by ID, code and description, sorted by code. The link stores the chosen
 * category's ID together with its own code and description fields. All three follow the same
 * property pattern as the other entities: an unchanged value returns early, and a change is stored
 * through SetValue and announced with its old and new values.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class SupplierCategory : Entity, IRemotable, IPersistent, ILicense<CoreLicense>, IExportable, IImportable, IMergeable
    {
        private string code;
        private string description;

        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(1)]
        public string Code { get => GetValue<string>(typeof(string), ref code, nameof(Code)); set { SupplierCategory x = this; if (string.Equals(this.code, value, StringComparison.Ordinal)) return; object _oldValue = x.Code; this.SetValue<string>(typeof(string), ref this.code, nameof(Code), value); object _newValue = x.Code; this.OnPropertyChanged(nameof(Code), _oldValue, _newValue); } }

        [TextBoxEditor]
        [EditorSequence(2)]
        public string Description { get => GetValue<string>(typeof(string), ref description, nameof(Description)); set { SupplierCategory x = this; if (string.Equals(this.description, value, StringComparison.Ordinal)) return; object _oldValue = x.Description; this.SetValue<string>(typeof(string), ref this.description, nameof(Description), value); object _newValue = x.Description; this.OnPropertyChanged(nameof(Description), _oldValue, _newValue); } }

        /// <summary>
        /// Both strings start as "", so setting Code or Description to "" on a new category passes
        /// the ordinal check as equal and raises no change event.
        /// </summary>
        public SupplierCategory() => this.description = this.code = "";
    }

    public class SupplierCategoryLookup : EntityLookup<SupplierCategory>
    {
        /// <summary>
        /// Columns start from Columns.None, so only ID, Code and Description are listed.
        /// </summary>
        public override Columns<SupplierCategory> DefineColumns() => Columns.None<SupplierCategory>().Add(x => x.ID, x => x.Code, x => x.Description);

        /// <summary>
        /// No filter object is built; the method returns null as it is.
        /// </summary>
        public override Filter<SupplierCategory> DefineFilter() => null;

        public override SortOrder<SupplierCategory> DefineSortOrder() => new SortOrder<SupplierCategory>(x => x.Code);
    }

    public class SupplierCategoryLink : EntityLink<SupplierCategory>
    {
        /// <summary>
        /// The link keeps its own code and description fields next to the ID, each with its own
        /// guarded setter.
        /// </summary>
        private Guid id;
        private string code;
        private string description;

        [LookupEditor(typeof (SupplierCategory))]
        [EditorSequence(1)]
        public override Guid ID {
            get => GetValue<Guid>(typeof(Guid), ref id, nameof(ID));
            set
            {
                if (this.id == value)
                    return;
                object oldValue = ID;
                SetValue<Guid>(typeof(Guid), ref this.id, nameof(ID), value);
                this.OnPropertyChanged(nameof(ID), oldValue, ID);
            }
        }

        [CodeEditor(Visible = Visible.Default)]
        [EditorSequence(2)]
        public string Code { get => GetValue<string>(typeof(string), ref code, nameof(Code)); set { SupplierCategoryLink x = this; if (string.Equals(this.code, value, StringComparison.Ordinal)) return; object _oldValue = x.Code; this.SetValue<string>(typeof(string), ref this.code, nameof(Code), value); object _newValue = x.Code; this.OnPropertyChanged(nameof(Code), _oldValue, _newValue); } }

        /// <summary>
        /// Description is marked Visible.Optional and Editable.Hidden, while Code above keeps
        /// Visible.Default.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        [EditorSequence(3)]
        public string Description { get => GetValue<string>(typeof(string), ref description, nameof(Description)); set { SupplierCategoryLink x = this; if (string.Equals(this.description, value, StringComparison.Ordinal)) return; object _oldValue = x.Description; this.SetValue<string>(typeof(string), ref this.description, nameof(Description), value); object _newValue = x.Description; this.OnPropertyChanged(nameof(Description), _oldValue, _newValue); } }

        public SupplierCategoryLink() => this.description = this.code = "";
    }
}
