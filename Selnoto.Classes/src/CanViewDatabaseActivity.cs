/*
 * Declares the 'View the Database Activity Dashboard' DisabledSecurityDescriptor under
 * DashboardLicense, with no entity type.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View the Database Activity Dashboard")]
    public class CanViewDatabaseActivity : DisabledSecurityDescriptor<DashboardLicense>
    {
        public CanViewDatabaseActivity()
            :base()
        {
        }
    }
}
