/*
 * Declares the 'Setup Data Entry Tags' EnabledSecurityDescriptor under CoreLicense, with no entity
 * type.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Setup Data Entry Tags")]
    public class CanSetupDataEntryTags : EnabledSecurityDescriptor<CoreLicense>
    {
        public CanSetupDataEntryTags(): base()
        {

        }
    }
}
