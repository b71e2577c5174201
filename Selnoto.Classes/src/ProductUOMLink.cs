/*
 * Reference to a ProductUOM, storing its ID alongside Code and Description. The ID is chosen
 * through a lookup editor over ProductUOM records. The Code editor is hidden and not editable, and
 * Description is shown with its editor set to Editable.Hidden, so the lookup is the only way to
 * choose a record. Each setter skips equal values before storing and notifying.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    public class ProductUOMLink : EntityLink<ProductUOM>
    {
        [LookupEditor(typeof(ProductUOM))]
        public override Guid ID
        {
            get => GetValue<Guid>(ref this._id);

            set
            {
                // An unchanged Guid returns early, so no change notification is raised.
                if (this._id == value)
                    return;
                dynamic before = ID;
                SetValue(ref this._id, value);
                dynamic after = ID;
                OnPropertyChanged(nameof(ID), before, after);
            }
        }
        private Guid _id;

        [CodeEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        public string Code
        {
            get => GetValue<string>(ref this._code);
            set
            {
                // Ordinal comparison, so a case-only change still counts as a change.
                if (string.Equals(this._code, value, StringComparison.Ordinal))
                    return;
                dynamic before = Code;
                SetValue(ref this._code, value);
                dynamic after = Code;
                OnPropertyChanged(nameof(Code), before, after);
            }
        }
        private string _code;

        [TextBoxEditor(Editable = Editable.Hidden)]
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
    }
}
