/*
 * Declares the 'View Address Book Dock Panel' EnabledSecurityDescriptor under CoreLicense, over
 * Contact.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View Address Book Dock Panel")]
    public class CanViewContactsDock : EnabledSecurityDescriptor<CoreLicense, Contact>
    {
        public CanViewContactsDock() : base()
        {
        }
    }
}
