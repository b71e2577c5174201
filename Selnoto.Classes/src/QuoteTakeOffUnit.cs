/*
 * Adds storage for the HasQuantity flag of a take-off unit on top of DimensionUnit, with no editor
 * for it. A change event with the old and new values fires only when the flag actually changes.
 */
using ObmeLor.Core;


namespace Selnoto.Classes
{
    public class QuoteTakeOffUnit : DimensionUnit, ILicense<QuotesManagementLicense>
    {
        private bool _hasQuantity;
        [NullEditor]
        public override bool HasQuantity
        {
            get { return GetValue<bool>(ref _hasQuantity); }
            set
            {
                if (_hasQuantity == value)
                    return;
                var oldValue = HasQuantity;
                SetValue(ref _hasQuantity, value);
                OnPropertyChanged(nameof(HasQuantity), oldValue, HasQuantity);
            }
        }
    }
}
