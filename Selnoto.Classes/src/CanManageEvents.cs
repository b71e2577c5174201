/*
 * Declares the 'Manage Events' DisabledSecurityDescriptor under CoreLicense, with no entity type.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Manage Events")]
    public class CanManageEvents : DisabledSecurityDescriptor<CoreLicense>
    {
        public CanManageEvents() : base()
        {
        }
    }
}
