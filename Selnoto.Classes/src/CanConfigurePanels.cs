/*
 * Declares the 'Can Configure Panels' DisabledSecurityDescriptor under CoreLicense, with no entity
 * type.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Can Configure Panels")]
    public class CanConfigurePanels : DisabledSecurityDescriptor<CoreLicense>
    {
        public CanConfigurePanels() : base()
        {
        }
    }
}
