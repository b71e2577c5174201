/*
 * Stores a described numeric factor for quote take-offs, with both fields hidden from the editor
 * and user tracking tied to Quote. The setters skip unchanged values and otherwise raise
 * OnPropertyChanged with the old and new values.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Quote))]
    public class QuoteTakeoffFactor : Entity, IRemotable, IPersistent, IQuoteTakeoffFactor, ILicense<QuotesManagementLicense>
    {
        private string _description;
        [TextBoxEditor(Visible = Visible.Hidden)]
        public string Description
        {
            get { return GetValue<string>(ref _description); }
            set
            {
                // string.Equals is ordinal and case-sensitive and treats two nulls as equal, so a
                // null-to-null assignment raises nothing.
                if (string.Equals(_description, value))
                    return;
                var oldValue = Description;
                SetValue(ref _description, value);
                OnPropertyChanged(nameof(Description), oldValue, Description);
            }
        }

        private double _factor;
        [DoubleEditor(Visible = Visible.Hidden)]
        public double Factor
        {
            get { return GetValue<double>(ref _factor); }
            set
            {
                if (_factor == value)
                    return;
                var oldValue = Factor;
                SetValue(ref _factor, value);
                OnPropertyChanged(nameof(Factor), oldValue, Factor);
            }
        }
    }
}
