/*
 * Declares three DashboardLicense descriptors for user-defined dashboards, none with an entity
 * type. Viewing derives from DisabledSecurityDescriptor. Modifying screens and managing custom
 * dashboards derive from EnabledSecurityDescriptor. None of the three adds members beyond a
 * parameterless constructor.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View User-Defined Dashboard Screens")]
    public class CanViewUserDefinedDashboards : DisabledSecurityDescriptor<DashboardLicense>
    {
        public CanViewUserDefinedDashboards()
            :base()
        {
        }
    }

    [Caption("Modify User-Defined Dashboard Screens")]
    public class CanModifyUserDefinedDashboards : EnabledSecurityDescriptor<DashboardLicense>
    {
        public CanModifyUserDefinedDashboards()
            :base()
        {
        }
    }

    [Caption("Manage Custom Dashboards")]
    public class CanManageCustomDashboards : EnabledSecurityDescriptor<DashboardLicense>
    {
        public CanManageCustomDashboards()
            :base()
        {

        }
    }
}
