/*
 * Recomputes a leave request's status from all of its approvals whenever an approval is saved or
 * deleted. The approval's parent request ID is resolved, the sibling approval statuses are read,
 * and the status derived from them is saved on the request if it differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Selnoto.Classes;
using Selnoto.Stores;

using ObmeLor.Core;
using ObmeLor.Database;

namespace PRSStores
{
    public class LeaveRequestApprovalStore : BaseStore<LeaveRequestApproval>
    {
        /// <summary>
        /// The request ID is resolved from the link on the entity when it is set. Otherwise it is
        /// read from the stored approval row. Guid.Empty is returned when neither gives an ID, and
        /// callers treat that as nothing to check.
        /// </summary>
        private Guid ResolveRequestId(LeaveRequestApproval entity)
        {
            if (entity.LeaveRequest.ID != Guid.Empty)
                return entity.LeaveRequest.ID;
            if (entity.ID == Guid.Empty)
                return Guid.Empty;
            return Provider.Query<LeaveRequestApproval>(
                    Filter<LeaveRequestApproval>.Where(x => x.ID).IsEqualTo(entity.ID),
                    Columns.None<LeaveRequestApproval>().Add(x => x.LeaveRequest.ID)).ToObjects<LeaveRequestApproval>()
                .FirstOrDefault()?.LeaveRequest.ID ?? Guid.Empty;
        }

        /// <summary>
        /// A single Declined wins. Approved needs at least one approval and all approved. Any other
        /// mix is Pending. For example, [Approved, Pending] gives Pending, and [Approved, Declined]
        /// gives Declined.
        /// </summary>
        private static LeaveRequestStatus CalculateStatus(LeaveRequestApprovalStatus[] statuses)
        {
            if (statuses.Any(x => x == LeaveRequestApprovalStatus.Declined))
                return LeaveRequestStatus.Declined;
            if (statuses.Any() && statuses.All(x => x == LeaveRequestApprovalStatus.Approved))
                return LeaveRequestStatus.Approved;
            return LeaveRequestStatus.Pending;
        }

        private void CheckLeaveRequestApproval(Guid requestId)
        {
            if (requestId == Guid.Empty)
                return;
            var statuses = Provider.Query<LeaveRequestApproval>(
                    Filter<LeaveRequestApproval>.Where(x => x.LeaveRequest.ID).IsEqualTo(requestId),
                    Columns.None<LeaveRequestApproval>().Add(x => x.Status))
                .ExtractValues<LeaveRequestApproval, LeaveRequestApprovalStatus>(x => x.Status, true).ToArray();
            // With no approvals left, for example after the last one is deleted, the request keeps
            // its current status.
            if (statuses.Length == 0)
                return;

            var lr = Provider
                .Query<LeaveRequest>(Filter<LeaveRequest>.Where(x => x.ID).IsEqualTo(requestId),
                    Columns.None<LeaveRequest>().Add(x => x.ID).Add(x => x.Status)).ToObjects<LeaveRequest>()
                .FirstOrDefault();
            if (lr == null)
                return;
            // A cancelled request is never moved back to Pending, Approved or Declined by approval
            // changes.
            if (lr.Status == LeaveRequestStatus.Cancelled)
                return;
            var status = CalculateStatus(statuses);
            // The request is saved only on a real change, which avoids a save cascade when the
            // status is already correct.
            if (status != lr.Status)
            {
                lr.Status = status;
                Provider.Save(lr);
            }

        }

        protected override void AfterSave(LeaveRequestApproval entity)
        {
            base.AfterSave(entity);
            CheckLeaveRequestApproval(ResolveRequestId(entity));
        }

        protected override void AfterSave(IEnumerable<LeaveRequestApproval> entities)
        {
            // The batch is materialised once because it is enumerated twice: once by the base call
            // and once for the IDs.
            var approvals = entities as LeaveRequestApproval[] ?? entities.ToArray();
            base.AfterSave(approvals);
            // Distinct IDs mean each request is recomputed once, however many of its approvals are
            // in the batch.
            foreach (var requestId in approvals.Select(ResolveRequestId).Where(x => x != Guid.Empty).Distinct())
            {
                CheckLeaveRequestApproval(requestId);
            }
        }

        protected override void AfterDelete(LeaveRequestApproval entity)
        {
            base.AfterDelete(entity);
            // This runs after the delete, so the recomputed statuses exclude the removed approval.
            // If the link is empty and the row can no longer be found, the ID resolves to
            // Guid.Empty and the check is skipped.
            CheckLeaveRequestApproval(ResolveRequestId(entity));
        }
    }
}
