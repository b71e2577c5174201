/*
 * Declares the 'View the Factory KPI Dashboard' EnabledSecurityDescriptor under DashboardLicense,
 * over ManufacturingHistory.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View the Factory KPI Dashboard")]
    public class CanViewFactoryKPIs : EnabledSecurityDescriptor<DashboardLicense, ManufacturingHistory>
    {
        public CanViewFactoryKPIs()
            :base()
        {
        }
    }
}
