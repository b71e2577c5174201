/*
 * Defines a discount value that belongs to one supplier discount group and one job; both links are
 * required and set to cascade on delete, and the numeric value is required too. Its view, edit and
 * delete permissions are declared against SupplierDiscountGroup. A private lookup lists every
 * group with its supplier's code and name, for picking the Group link.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Delete is declared with CanEdit&lt;SupplierDiscountGroup&gt;, the same type given for
    /// editing; no separate delete type is named.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<SupplierDiscountGroup>), CanEdit = typeof(CanEdit<SupplierDiscountGroup>), CanDelete = typeof(CanEdit<SupplierDiscountGroup>))]
    public class SupplierDiscount : Entity, IRemotable, IPersistent, ILicense<ProductManagementLicense>, IExportable, IImportable, IOneToMany<SupplierDiscountGroup>
    {
        private SupplierDiscountGroupLink group;
        private JobLink job;
        private double value;

        [LookupDefinition(typeof(DiscountGroupLookup))]
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(1)]
        [RequiredColumn]
        public SupplierDiscountGroupLink Group { get => GetValue<SupplierDiscountGroupLink>(typeof(SupplierDiscountGroupLink), ref group, nameof(Group)); set { SupplierDiscount x = this; if (object.Equals(this.group, value)) return; object _oldValue = x.Group; this.SetValue<SupplierDiscountGroupLink>(typeof(SupplierDiscountGroupLink), ref this.group, nameof(Group), value); object _newValue = x.Group; this.OnPropertyChanged(nameof(Group), _oldValue, _newValue); } }

        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(2)]
        [RequiredColumn]
        public JobLink Job { get => GetValue<JobLink>(typeof(JobLink), ref job, nameof(Job)); set { SupplierDiscount x = this; if (object.Equals(this.job, value)) return; object _oldValue = x.Job; this.SetValue<JobLink>(typeof(JobLink), ref this.job, nameof(Job), value); object _newValue = x.Job; this.OnPropertyChanged(nameof(Job), _oldValue, _newValue); } }

        /// <summary>
        /// The field is named value, so inside the setter the bare word value is the incoming
        /// argument and the field must be written this.value; dropping this. would compare the
        /// argument with itself and always return early.
        /// </summary>
        [DoubleEditor]
        [EditorSequence(3)]
        [RequiredColumn]
        public double Value { get => GetValue<double>(typeof(double), ref this.value, nameof(Value)); set { SupplierDiscount x = this; if (value == this.value) return; object _oldValue = x.Value; this.SetValue<double>(typeof(double), ref this.value, nameof(Value), value); object _newValue = x.Value; this.OnPropertyChanged(nameof(Value), _oldValue, _newValue); } }

        private class DiscountGroupLookup : LookupDefinitionGenerator<SupplierDiscountGroup, SupplierDiscount>
        {
            /// <summary>
            /// An All() filter with no filter columns means the list of groups does not depend on
            /// which discount items are being edited.
            /// </summary>
            public override Filter<SupplierDiscountGroup> DefineFilter(SupplierDiscount[] items) => new Filter<SupplierDiscountGroup>().All();
            public override Columns<SupplierDiscount> DefineFilterColumns() => Columns.None<SupplierDiscount>();
            /// <summary>
            /// Supplier.Code and Supplier.Name are read through each group's supplier link, and
            /// FormatDisplay below reads these four string columns.
            /// </summary>
            public override Columns<SupplierDiscountGroup> DefineColumns() => Columns.None<SupplierDiscountGroup>().Add<Guid>(x => x.ID).Add<string>(x => x.Supplier.Code).Add<string>(x => x.Supplier.Name).Add<string>(x => x.Code).Add<string>(x => x.Description);
            /// <summary>
            /// Supplier code S001, group code G1, supplier name Timber Supply and description
            /// Fixings give "[S001/G1] Timber Supply: Fixings".
            /// </summary>
            public override string FormatDisplay(CoreRow row) => $"[{row.Get<SupplierDiscountGroup, string>(x => x.Supplier.Code)}/{row.Get<SupplierDiscountGroup, string>(x => x.Code)}] {row.Get<SupplierDiscountGroup, string>(x => x.Supplier.Name)}: {row.Get<SupplierDiscountGroup, string>(x => x.Description)}";
        }
    }
}
