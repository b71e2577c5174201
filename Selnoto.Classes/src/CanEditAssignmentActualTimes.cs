/*
 * Declares the 'Edit Assignment Times' DisabledSecurityDescriptor under CoreLicense, over
 * Assignment.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Edit Assignment Times")]
    public class CanEditAssignmentActualTimes : DisabledSecurityDescriptor<CoreLicense, Assignment>
    {
        public CanEditAssignmentActualTimes() : base()
        {
        }
    }
}
