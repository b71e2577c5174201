/*
 * Declares the 'View the Template Analysis Dashboard' EnabledSecurityDescriptor under
 * DashboardLicense, over ManufacturingHistory.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View the Template Analysis Dashboard")]
    public class CanViewTemplateAnalysis : EnabledSecurityDescriptor<DashboardLicense, ManufacturingHistory>
    {
        public CanViewTemplateAnalysis()
            : base()
        {
        }
    }
}
