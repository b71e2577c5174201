/*
 * Declares the 'View In/Out Module' EnabledSecurityDescriptor under HumanResourcesLicense, over
 * TimeSheet and LeaveRequest.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View In/Out Module")]
    public class CanViewInOutBoard : EnabledSecurityDescriptor<HumanResourcesLicense, TimeSheet, LeaveRequest>
    {
        public CanViewInOutBoard()
            : base()
        {
        }
    }
}
