/*
 * Integration source for activities, adding a quantity that the editor shows read-only and only
 * optionally, and that is not saved with the record.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Integrations")]
    public class ActivityIntegrationSource : BaseIntegrationSource<Activity, ActivityLink>, ILicense<ProductManagementLicense>
    {
        private double quantity;

        [DoubleEditor(Editable = Editable.Disabled, Visible = Visible.Optional)]
        [DoNotPersist]
        public double Quantity
        {
            get => GetValue(ref quantity);
            set => SetValue(ref quantity, value);
        }
    }
}
