/*
 * Declares dashboard security descriptors with DashboardLicense. Three use the enabled base and
 * one the disabled base, and only the digital forms one passes an entity type, DigitalForm.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View the User Activity Dashboard")]
    public class CanViewUserActivity : EnabledSecurityDescriptor<DashboardLicense>
    {
        public CanViewUserActivity() : base()
        {
        }
    }

    [Caption("View the Digital Forms Dashboard")]
    public class CanViewDigitalFormsDashbaord : EnabledSecurityDescriptor<DashboardLicense, DigitalForm>
    {
        public CanViewDigitalFormsDashbaord() : base()
        {
        }
    }
    [Caption("View the Quick Status Dashboard")]
    public class CanViewQuickStatus : EnabledSecurityDescriptor<DashboardLicense>
    {
        public CanViewQuickStatus() : base()
        {
        }
    }
    /// <summary>
    /// Unlike the other descriptors in this file, it carries no Caption attribute.
    /// </summary>
    public class CanSetGlobalDashboardFavourites: DisabledSecurityDescriptor<DashboardLicense>
    {
        public CanSetGlobalDashboardFavourites() : base()
        {
        }
    }
}
