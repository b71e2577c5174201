/*
 * Declares the 'View Mobile Assignments Sidebar' EnabledSecurityDescriptor under CoreLicense, over
 * Assignment.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View Mobile Assignments Sidebar")]
    public class CanViewMobileAssignmentsSidebar : EnabledSecurityDescriptor<CoreLicense, Assignment>
    {
        public CanViewMobileAssignmentsSidebar() : base()
        {
        }
    }
}
