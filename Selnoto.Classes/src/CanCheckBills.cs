/*
 * Declares the 'Check Bills' EnabledSecurityDescriptor under AccountsPayableLicense, over Bill.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Check Bills")]
    public class CanCheckBills : EnabledSecurityDescriptor<AccountsPayableLicense, Bill>
    {
        public CanCheckBills()
            : base()
        {
        }
    }
}
