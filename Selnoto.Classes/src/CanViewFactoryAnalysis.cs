/*
 * Declares the 'View the Factory Analysis Dashboard' EnabledSecurityDescriptor under
 * DashboardLicense, over ManufacturingHistory.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View the Factory Analysis Dashboard")]
    public class CanViewFactoryAnalysis : EnabledSecurityDescriptor<DashboardLicense, ManufacturingHistory>
    {
        public CanViewFactoryAnalysis()
            : base()
        {
        }
    }
}
