/*
 * Defines a receipt type made of a code and a description. Both setters compare ordinally, so only
 * an exact change to the text raises a notification.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Invoice))]
    public class ReceiptType : Entity, IRemotable, IPersistent, ILicense<AccountsReceivableLicense>, IExportable, IImportable, IMergeable
    {
        private string code;

        /// <summary>
        /// The code editor is hidden yet still marked as enabled, and it uses the unique-code
        /// editor kind.
        /// </summary>
        [UniqueCodeEditor(
            Visible = Visible.Hidden,
            Editable = Editable.Enabled
        )]
        public string Code
        {
            get => GetValue(ref code);
            set
            {
                if (string.Equals(code, value, StringComparison.Ordinal))
                    return;

                var oldValue = Code;
                SetValue(ref code, value);
                var newValue = Code;

                OnPropertyChanged(nameof(Code), oldValue, newValue);
            }
        }

        private string description;

        [TextBoxEditor()]
        public string Description
        {
            get => GetValue(ref description);
            set
            {
                // Same early return as Code: when the text is unchanged, no change event is
                // raised.
                if (string.Equals(description, value, StringComparison.Ordinal))
                    return;

                var oldValue = Description;
                SetValue(ref description, value);
                var newValue = Description;

                OnPropertyChanged(nameof(Description), oldValue, newValue);
            }
        }

        /// <summary>
        /// A type with code CASH and description Cash sale prints as "CASH: Cash sale".
        /// </summary>
        public override string ToString() => $"{Code}: {Description}";
    }
}
