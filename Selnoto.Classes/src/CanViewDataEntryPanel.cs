/*
 * Declares the 'View Data Entry Panel' EnabledSecurityDescriptor under CoreLicense, with no entity
 * type.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View Data Entry Panel")]
    public class CanViewDataEntryPanel : EnabledSecurityDescriptor<CoreLicense>
    {
        public CanViewDataEntryPanel() : base()
        {
        }
    }
}
