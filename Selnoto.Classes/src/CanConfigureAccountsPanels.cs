/*
 * Declares the 'Configure Accounts Panels' EnabledSecurityDescriptor under AccountsPayableLicense,
 * with no entity type.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Configure Accounts Panels")]
    public class CanConfigureAccountsPanels : EnabledSecurityDescriptor<AccountsPayableLicense>
    {
        public CanConfigureAccountsPanels()
        {
        }
    }
}
