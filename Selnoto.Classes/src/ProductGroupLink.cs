/*
 * Holds a reference from another entity to a product group: the group's ID plus copies of its code
 * and description. Each setter skips unchanged values, captures the old value, stores the new one
 * and raises a change notification with both. The ID is picked through a popup over product
 * groups, while code and description are shown but hidden from editing.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ProductGroupLink : EntityLink<ProductGroup>
    {
        private Guid _ID;
        private string? _Code;
        private string? _Description;

        [EditorSequence(1)]
        [PopupEditor(typeof(ProductGroup), new string[] { })]
        public override Guid ID
        {
            get => GetValue(ref _ID);
            set
            {
                // Guid equality is by value, so reassigning the same ID raises no notification.
                if (_ID == value) return;
                var oldValue = ID;
                SetValue(ref _ID, value);
                OnPropertyChanged("ID", oldValue, ID);
            }
        }
        
        [EditorSequence(2)]
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string? Code
        {
            get => GetValue<string?>(ref _Code);
            set
            {
                if (string.Equals(_Code, value, StringComparison.Ordinal)) return;
                var oldValue = Code;
                SetValue(ref _Code, value);
                OnPropertyChanged("Code", oldValue, Code);
            }
        }


        [EditorSequence(3)]
        [TextBoxEditor(Editable = Editable.Hidden)]
        public string? Description
        {
            get => GetValue<string?>(ref _Description);
            set
            {
                if (string.Equals(_Description, value, StringComparison.Ordinal)) return;
                var oldValue = Description;
                SetValue(ref _Description, value);
                OnPropertyChanged("Description", oldValue, Description);
            }
        }
    }
}
