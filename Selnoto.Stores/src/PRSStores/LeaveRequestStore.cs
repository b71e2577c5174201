/*
 * Keeps a leave request's side effects in step with its saves. A status change sends the employee
 * a notice. A change of employee or approval set rebuilds the request's approval rows. OnSave
 * sends the notice, and AfterSave, once the request has an ID, calls UpdateLeaveRequestApprovals:
 * it loads the set's employees in sequence order, lets the set's script adjust that proposed list,
 * then adds and deletes rows matched by employee ID. ClearLeaveRequestApprovals handles a request
 * with no approval set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;


namespace PRSStores
{
    internal class LeaveRequestStore : BaseStore<LeaveRequest>
    {
        protected override void OnSave(LeaveRequest entity, ref string auditnote)
        {
            base.OnSave(entity, ref auditnote);

            // Runs only when Status carries an original value, so saves that leave Status alone
            // send nothing.
            if (entity.HasOriginalValue(c => c.Status))
            {
                // NotifyEmployee gets an employee ID selector, a predicate on the same Status
                // check, and builders for the subject and body; the body names both the old and
                // the new status.
                NotifyEmployee(entity, x => x.Employee.ID, e => e.HasOriginalValue(x => x.Status),
                    e => $"Leave Request {e.Status}",
                    e =>
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine($"Your Leave Request submitted {e.Created:dd MMM yyy} for {e.From:dd MMM yy} - {e.To:dd MMM yy} has changed from {e.GetOriginalValue(c => c.Status)} to {e.Status}.");
                        // Notes are appended, trimmed and after a blank line, only when they hold
                        // non-whitespace text.
                        if(!String.IsNullOrWhiteSpace(e.StatusNotes)) {
                            sb.AppendLine($"\nNotes:\n{e.StatusNotes?.Trim()}");
                        }
                        return sb.ToString();
                    }
                );
            }
        }
        
        protected override void AfterSave(LeaveRequest entity)
        {
            base.AfterSave(entity);
            
            // Approvals are rebuilt only when the employee or approval set ID carries an original
            // value, so edits to other fields leave them alone.
            if (entity.HasOriginalValue(c => c.Employee.ID) || entity.HasOriginalValue(c => c.ApprovalSet.ID))
            {
                UpdateLeaveRequestApprovals(entity);
            }
        }

        /// <summary>
        /// Deletes every non-custom approval of the request whatever its status, and custom ones
        /// survive; only IDs are loaded because nothing else is needed to delete.
        /// </summary>
        private void ClearLeaveRequestApprovals(LeaveRequest request)
        {
            var toDelete = Provider.Query<LeaveRequestApproval>(
                Filter<LeaveRequestApproval>.Where(x => x.LeaveRequest.ID).IsEqualTo(request.ID)
                                            .And(x => x.IsCustom).IsEqualTo(false),
                Columns.Required<LeaveRequestApproval>().Add(x => x.ID)
            ).ToList<LeaveRequestApproval>();
            
            Provider.Delete(toDelete, UserID);
        }
        
        private void UpdateLeaveRequestApprovals(LeaveRequest request)
        {
            // An unsaved request has no approval rows to reconcile.
            if (request.ID == Guid.Empty)
            {
                return;
            }
            
            // With no approval set, only the custom approvals remain.
            if (request.ApprovalSet.ID == Guid.Empty)
            {
                ClearLeaveRequestApprovals(request);
                return;
            }
            
            // Sorted by Sequence, so the proposed approvals follow the set's order.
            var employees = Provider.Query<LeaveRequestApprovalSetEmployee>(
                Filter<LeaveRequestApprovalSetEmployee>.Where(x => x.ApprovalSet.ID).IsEqualTo(request.ApprovalSet.ID),
                Columns.None<LeaveRequestApprovalSetEmployee>()
                                                        .Add(x => x.Employee.ID),
                new SortOrder<LeaveRequestApprovalSetEmployee>(x => x.Sequence)
            ).ToArray<LeaveRequestApprovalSetEmployee>();
            
            var approvals = Provider.Query<LeaveRequestApproval>(
                Filter<LeaveRequestApproval>.Where(x => x.LeaveRequest.ID).IsEqualTo(request.ID),
                Columns.Required<LeaveRequestApproval>()
                                             .Add(x => x.Employee.ID)
                                             .Add(x => x.IsCustom)
                                             .Add(x => x.Status)
            ).ToList<LeaveRequestApproval>();

            try
            {
                // To be persisted to the database (Custom + Modified)
                List<LeaveRequestApproval> finalApprovals = new List<LeaveRequestApproval>();
                // Filter out non-custom approvals that are pending
                foreach (var approval in approvals)
                {
                    // Custom approvals, and non-custom approvals that have left Pending, are kept
                    // even if the set no longer lists the employee. Pending non-custom ones
                    // survive only if they are proposed again below.
                    if (approval.IsCustom)
                    {
                        finalApprovals.Add(approval);
                    }
                    else if (approval.Status != LeaveRequestApprovalStatus.Pending)
                    {
                        finalApprovals.Add(approval);
                    }
                }

                // To be provided to the script, reflects the current state of the approval set
                List<LeaveRequestApproval> proposedApprovals = new List<LeaveRequestApproval>();
                // Add standard approvers
                foreach (var employee in employees)
                {
                    // New approvals carry only the employee and IsCustom false; the request ID is
                    // set just before saving.
                    var approval = new LeaveRequestApproval();
                    approval.Employee.CopyFrom(employee.Employee);
                    approval.IsCustom = false;
                    proposedApprovals.Add(approval);
                }
                
                // Execute the script
                var script = LeaveRequestApprovalSetStore.GetUpdateApprovalsScript(request.ApprovalSet.ID);
                // Without a script, the proposed list is exactly the set's employees.
                if (script != null)
                {
                    // The script receives the request and the mutable proposed list, so whatever
                    // it leaves in that list is what gets compared below.
                    script.Execute("Module", LeaveRequestApprovalSet.UpdateApprovalsMethodName, new object[] { request, proposedApprovals }, false);
                }

                #region Deltas
                // Figure out the deltas between the existing approvals and the proposed

                List<LeaveRequestApproval> approvalsToAdd = new List<LeaveRequestApproval>();
                List<LeaveRequestApproval> approvalsToRemove = new List<LeaveRequestApproval>();

                List<LeaveRequestApproval> finalConfig = finalApprovals.ToList();
                
                // Find new approvals to add
                foreach (var approval in proposedApprovals)
                {
                    // Is it in the final configuration
                    finalConfig.Add(approval);
                    
                    // An approval is added only when no existing row, custom or not, has that
                    // employee, so matching is by employee ID alone. Example: existing rows A
                    // pending, B approved and C custom, with A and D proposed, give finalConfig B,
                    // C, A, D; D is added and nothing is removed.
                    if (!approvals.Any(x => x.Employee.ID == approval.Employee.ID))
                    {
                        approvalsToAdd.Add(approval);
                    }
                }

                // Find approvals to remove
                foreach (var approval in approvals)
                {
                    // Existing rows whose employee is in neither the kept list nor the proposals
                    // are removed, such as a pending non-custom approval for an employee the set
                    // has dropped.
                    if (!finalConfig.Any(x => x.Employee.ID == approval.Employee.ID))
                    {
                        approvalsToRemove.Add(approval);
                    }
                }
                #endregion
                
                // Apply changes to database
                approvalsToAdd.ForEach(x => x.LeaveRequest.ID = request.ID);
                // Additions are saved before deletions. If Delete then throws, the saved additions
                // stay and the error is only logged.
                Provider.Save(approvalsToAdd);
                Provider.Delete(approvalsToRemove, UserID);
            }
            catch (Exception e)
            {
                // Failures, including script errors, are logged rather than rethrown, so the leave
                // request save itself still completes.
                CoreUtils.LogException(UserID, e, "Error running leave request approval script");
            }
        }
    }
}
