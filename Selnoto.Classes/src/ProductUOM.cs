/*
 * ProductUOM record with a code that must be unique and a description. Its UserTracking attribute
 * names Product, and it can be exported, imported and merged. It displays as Code and Description
 * joined by a colon. Setters compare strings ordinally and only store and notify when the text
 * differs.
 */
using ObmeLor.Core;
using System;
using System.ComponentModel;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Product))]
    public class ProductUOM : Entity, IRemotable, IPersistent, ILicense<ProductManagementLicense>, IExportable, IImportable, IMergeable
    {
        /// <summary>
        /// The code editor is hidden from view but still editable, and the code stays unique.
        /// </summary>
        [UniqueCodeEditor(Visible = Visible.Hidden, Editable = Editable.Enabled)]
        public string Code
        {
            get => GetValue<string>(ref this._code);
            set
            {
                // A case-only edit counts as a change under ordinal comparison.
                if (string.Equals(this._code, value, StringComparison.Ordinal))
                    return;
                dynamic before = Code;
                SetValue(ref this._code, value);
                dynamic after = Code;
                OnPropertyChanged(nameof(Code), before, after);
            }
        }
        private string _code;

        [TextBoxEditor]
        public string Description
        {
            get => GetValue<string>(ref this._description);
            set
            {
                if (string.Equals(this._description, value, StringComparison.Ordinal))
                    return;
                dynamic before = Description;
                SetValue(ref this._description, value);
                dynamic after = Description;
                OnPropertyChanged(nameof(Description), before, after);
            }
        }
        private string _description;

        public override string ToString()
        {
            // For example, code EA with description Each gives "EA: Each".
            return $"{Code}: {Description}";
        }
    }
}
