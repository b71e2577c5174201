/*
 * Refers to a PaymentType by ID and carries its code and description for display. ID is chosen
 * through a lookup over PaymentType; Code has Visible.None, and Description is read-only.
 * Payment.ToString reads Description from this link, while this class's own ToString gives the
 * code and description together.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class PaymentTypeLink : EntityLink<PaymentType>
    {
        private Guid FID;
        [LookupEditor(typeof(PaymentType))]
        public override Guid ID
        {
            get { return GetValue(typeof(Guid), ref FID); }
            set
            {
                if (FID == value)
                    return;
                var oldValue = ID;
                SetValue(typeof(Guid), ref FID, value);
                var newValue = ID;
                FirePropertyChanged(nameof(ID), oldValue, newValue);
            }
        }

        private String FCode;
        [CodeEditor(Visible = Visible.None, Editable = Editable.ReadOnly)]
        public String Code
        {
            get { return GetValue(typeof(String), ref FCode); }
            set
            {
                if (String.Equals(FCode, value, StringComparison.Ordinal))
                    return;
                var oldValue = Code;
                SetValue(typeof(String), ref FCode, value);
                var newValue = Code;
                FirePropertyChanged(nameof(Code), oldValue, newValue);
            }
        }

        private String FDescription;
        [TextBoxEditor(Editable = Editable.ReadOnly)]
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

        public override string ToString()
        {
            // Renders as code, colon, description, e.g. CHQ and Cheque give CHQ: Cheque.
            // Interpolation renders a null Code as empty text, which leaves : Cheque.
            return $"{Code}: {Description}";
        }
    }
}
