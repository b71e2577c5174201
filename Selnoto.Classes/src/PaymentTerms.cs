/*
 * Stores a payment term: a unique code, a description, a calculation expression, and flags for
 * receivables, payables and active use. EditorSequence numbers 1 to 6 order the six fields in the
 * generated editor. The lookups in PaymentTermsLookup offer a term only when Active is true and
 * the flag for their side is true. A term with both AccountsReceivable and AccountsPayable set
 * therefore appears on both sides, and an inactive term appears on neither. Each setter returns
 * early on an unchanged value; otherwise it stores the value and raises a single change event.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    public class PaymentTerms : Entity, IRemotable, IPersistent, ILicense<CoreLicense>
    {
        private string FCode;
        private string FDescription;
        private string FCalculation;
        private bool FAccountsReceivable;
        private bool FAccountsPayable;
        private bool FActive;

        /// <summary>
        /// Code is unique across terms, shown and editable in the generated editor.
        /// </summary>
        [EditorSequence(1)]
        [UniqueCodeEditor]
        public string Code
        {
            get { return GetValue(typeof(string), ref FCode); }
            set
            {
                // The comparison is ordinal, so codes that differ only in case are treated as
                // different values here.
                if (String.Equals(FCode, value, StringComparison.Ordinal))
                    return;
                var oldValue = Code;
                SetValue(typeof(string), ref FCode, value);
                var newValue = Code;
                FirePropertyChanged(nameof(Code), oldValue, newValue);
            }
        }

        [EditorSequence(2)]
        [TextBoxEditor]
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

        /// <summary>
        /// The expression text is edited against PaymentTermsCalculationModel. PaymentTermsLink
        /// carries a Calculation string of its own as well.
        /// </summary>
        [EditorSequence(3)]
        [ExpressionEditor(typeof(PaymentTermsCalculationModel))]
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

        /// <summary>
        /// Together with Active, this flag decides whether AccountsReceivablePaymentTermsLookup
        /// lists the term.
        /// </summary>
        [EditorSequence(4)]
        [CheckBoxEditor]
        public bool AccountsReceivable
        {
            get { return GetValue(typeof(bool), ref FAccountsReceivable); }
            set
            {
                if (value == FAccountsReceivable)
                    return;
                var oldValue = AccountsReceivable;
                SetValue(typeof(bool), ref FAccountsReceivable, value);
                var newValue = AccountsReceivable;
                FirePropertyChanged(nameof(AccountsReceivable), oldValue, newValue);

            }
        }

        /// <summary>
        /// Together with Active, this flag decides whether AccountsPayablePaymentTermsLookup lists
        /// the term.
        /// </summary>
        [EditorSequence(5)]
        [CheckBoxEditor]
        public bool AccountsPayable
        {
            get { return GetValue(typeof(bool), ref FAccountsPayable); }
            set
            {
                if (value == FAccountsPayable)
                    return;
                var oldValue = AccountsPayable;
                SetValue(typeof(bool), ref FAccountsPayable, value);
                var newValue = AccountsPayable;
                FirePropertyChanged(nameof(AccountsPayable), oldValue, newValue);
            }
        }

        /// <summary>
        /// Clearing Active removes the term from both payment-terms lookups, whatever the two side
        /// flags hold.
        /// </summary>
        [EditorSequence(6)]
        [CheckBoxEditor]
        public bool Active
        {
            get { return GetValue(typeof(bool), ref FActive); }
            set
            {
                if (value == FActive)
                    return;
                var oldValue = Active;
                SetValue(typeof(bool), ref FActive, value);
                var newValue = Active;
                FirePropertyChanged(nameof(Active), oldValue, newValue);
            }
        }
    }
}
