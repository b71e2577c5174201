/*
 * Refers to a PaymentTerms record by ID and carries its code, description and calculation
 * alongside. ID is picked with a lookup editor over PaymentTerms. Code and Description are shown
 * read-only, and Calculation is hidden. Each setter returns early on an unchanged value; otherwise
 * it stores the value and raises one change event.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    public class PaymentTermsLink : EntityLink<PaymentTerms>
    {
        private Guid FID;
        private string FCode;
        private string FDescription;
        private string FCalculation;

        /// <summary>
        /// ID and Calculation are the two members marked RequiredColumn; Code and Description are
        /// not.
        /// </summary>
        [LookupEditor(typeof(PaymentTerms))]
        [RequiredColumn]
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

        [EditorSequence(1)]
        [CodeEditor(Visible = Visible.ReadOnly, Editable = Editable.ReadOnly)]
        public string Code
        {
            get { return GetValue(typeof(string), ref FCode); }
            set
            {
                // The comparison is ordinal, so a case-only difference in the code counts as a
                // change.
                if (String.Equals(FCode, value, StringComparison.Ordinal))
                    return;
                var oldValue = Code;
                SetValue(typeof(string), ref FCode, value);
                var newValue = Code;
                FirePropertyChanged(nameof(Code), oldValue, newValue);
            }
        }

        [EditorSequence(2)]
        [TextBoxEditor(Visible = Visible.ReadOnly, Editable = Editable.ReadOnly)]
        public string Description
        {
            get { return GetValue(typeof(string), ref FDescription); }
            set
            {
                if (String.Equals(FDescription, value, StringComparison.Ordinal))
                    return;
                var oldValue = Description;
                SetValue(typeof(string), ref FDescription, value);
                var newValue = Description;
                FirePropertyChanged(nameof(Description), oldValue, newValue);
            }
        }

        [EditorSequence(3)]
        [RequiredColumn]
        [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.ReadOnly)]
        public string Calculation
        {
            get { return GetValue(typeof(string), ref FCalculation); }
            set
            {
                if (String.Equals(FCalculation, value, StringComparison.Ordinal))
                    return;
                var oldValue = Calculation;
                SetValue(typeof(string), ref FCalculation, value);
                var newValue = Calculation;
                FirePropertyChanged(nameof(Calculation), oldValue, newValue);
            }
        }
    }
}
