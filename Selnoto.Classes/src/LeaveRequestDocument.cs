/*
 * Join entity linking LeaveRequest to Document; viewing needs view rights on LeaveRequest, while
 * editing and deleting need edit rights on it.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<LeaveRequest>), CanEdit = typeof(CanEdit<LeaveRequest>), CanDelete = typeof(CanEdit<LeaveRequest>))]
    [UserTracking(typeof(LeaveRequest))]
    public class LeaveRequestDocument : EntityDocument<LeaveRequestLink>, IManyToMany<LeaveRequest, Document>, ILicense<LeaveManagementLicense>
    {
    }

}
