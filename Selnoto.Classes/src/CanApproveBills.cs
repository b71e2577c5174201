/*
 * Declares two EnabledSecurityDescriptor types under AccountsPayableLicense over Bill, one for
 * approving bills and one for managing bill approvals; each adds only a parameterless constructor.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Approve Bills")]
    public class CanApproveBills : EnabledSecurityDescriptor<AccountsPayableLicense, Bill>
    {
        public CanApproveBills()
            : base()
        {
        }
    }

    [Caption("Manage Bill Approvals")]
    public class ManageBillApprovals : EnabledSecurityDescriptor<AccountsPayableLicense, Bill>
    {
        public ManageBillApprovals()
            : base()
        {
        }
    }
}
