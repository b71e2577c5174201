/*
 * Declares the 'Edit Assignment Bookings' DisabledSecurityDescriptor under CoreLicense, over
 * Assignment.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Edit Assignment Bookings")]
    public class CanEditAssignmentBookings : DisabledSecurityDescriptor<CoreLicense, Assignment>
    {
        public CanEditAssignmentBookings() : base()
        {
        }
    }
}
