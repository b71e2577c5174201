/*
 * Code and Description are stored through SetValue, and each setter returns early when the value
 * has not changed; otherwise it raises FirePropertyChanged with old and new values read back
 * through the getter. Viewing, editing and deleting are all gated by Payment permissions, and
 * deleting uses the same check as editing. ToString joins both values for display.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    /// <summary>
    /// A standard payment type such as Cheque, EFT, Direct Debit, Cash etc.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Payment>), CanEdit = typeof(CanEdit<Payment>), CanDelete = typeof(CanEdit<Payment>))]
    [UserTracking(typeof(Bill))]
    public class PaymentType : Entity, IPersistent, IRemotable, ILicense<AccountsPayableLicense>, IExportable, IImportable, IMergeable
    {
        private String FCode;

        /// <summary>
        /// Unique code, shown and editable in the generated editor.
        /// </summary>
        [UniqueCodeEditor]
        public String Code
        {
            get { return GetValue(typeof(String), ref FCode); }
            set
            {
                // Ordinal comparison counts a case-only change such as "chq" to "CHQ" as a change,
                // while null compared with null returns early.
                if (String.Equals(FCode, value, StringComparison.Ordinal))
                    return;
                var oldValue = Code;
                SetValue(typeof(String), ref FCode, value);
                var newValue = Code;
                FirePropertyChanged(nameof(Code), oldValue, newValue);
            }
        }

        private String FDescription;
        [TextBoxEditor]
        public String Description
        {
            get { return GetValue(typeof(String), ref FDescription); }
            set
            {
                if (String.Equals(FDescription, value, StringComparison.Ordinal))
                    return;
                var oldValue = Description;
                SetValue(typeof(String), ref FDescription, value);
                var newValue = Description;
                FirePropertyChanged(nameof(Description), oldValue, newValue);
            }
        }
        /// <summary>
        /// Shows "Code: Description", for example "CHQ: Cheque".
        /// </summary>
        public override string ToString()
        {
            // A null Code or Description interpolates as empty text, so a type with neither set
            // shows ": ".
            return $"{Code}: {Description}";
        }
    }
}
