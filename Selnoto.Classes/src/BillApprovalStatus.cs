/*
 * Enumerates bill approval states; Pending, Awaiting and UnApproved all equal NotYetApproved.
 */
namespace Selnoto.Classes
{
    public enum BillApprovalStatus
    {
        Unknown,
        NotYetApproved,
        Approved,
        Rejected,
        Pending = NotYetApproved, Awaiting = NotYetApproved, UnApproved = NotYetApproved
    }
}
