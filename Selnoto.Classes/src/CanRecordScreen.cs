/*
 * Declares the 'Record Screen Captures' EnabledSecurityDescriptor under CoreLicense, over
 * Assignment.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Record Screen Captures")]
    public class CanRecordScreen : EnabledSecurityDescriptor<CoreLicense, Assignment>
    {
        public CanRecordScreen()
            :base()
        {

        }
    }
}
