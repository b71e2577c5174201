/*
 * Sets each bill approval's Status from its stored Approved date, then recomputes each bill's
 * ApprovalStatus from its approvals' statuses. Both passes query every record, work in chunks of
 * 100 with percentage progress logged, and save only changed records. The approval pass must come
 * first, since the bill pass reads statuses from the in-memory approval array it updated.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using PRS.Shared.Database_Update_Scripts.Utils;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared.Database_Update_Scripts;

#nullable enable

class Update_8_49 : DatabaseUpdateScript
{
    public override VersionNumber Version => new(8, 49);

    public override bool Update()
    {
        MigrateBillApprovals();
        return true;
    }

    private void MigrateBillApprovals()
    {
        var _provider = DbFactory.NewProvider(Logger.Main);
        
        Logger.Send(LogType.Information, "", "Migrating Bill Approvals...");
        // "Approved" is added to the columns by name so that GetPropertyValue can read the stored
        // date below.
        var _approvals = _provider.Query<BillApproval>(
            new Filter<BillApproval>().All(),
            Columns.Local<BillApproval>().Add(new string[] { "Approved" })
        ).ToArray<BillApproval>().ToArray();
        
        Utils.Utils.ProcessInChunks(
            _approvals,
            (chunk) => {
                foreach(var _approval in chunk)
                {
                    // A null value falls back to DateTime.MinValue before IsEmpty decides between
                    // Pending and Approved.
                    var _approved = (DateTime)(_approval.GetPropertyValue("Approved") ?? DateTime.MinValue);
                    _approval.Status = _approved.IsEmpty() ? BillApprovalStatus.Pending : BillApprovalStatus.Approved;
                }
                _provider.Save(chunk.Where(x => x.IsChanged()));
            },
            100,
            (percent) => Logger.Send(LogType.Information, "", $"Migrating Bill Approvals: {percent:F2}%")
        );
        
        Logger.Send(LogType.Information, "", "Updating Bill Statuses...");
        Utils.Utils.ProcessInChunks(
            _provider.Query<Bill>(new Filter<Bill>().All(), Columns.Required<Bill>().Add<BillApprovalStatus>(x => x.ApprovalStatus)).ToArray<Bill>(),
            (chunk) => {
                foreach(var _bill in chunk)
                {
                    // Distinct collapses repeats, so two Approved approvals and one Pending give
                    // [Approved, Pending]; a bill with no approvals passes an empty array.
                    var _existingApprovals = _approvals
                        .Where(x => x.Bill.ID == _bill.ID)
                        .Select(x => x.Status)
                        .Distinct()
                        .ToArray();

                    _bill.ApprovalStatus = Bill.CalculateApprovalStatus(_existingApprovals);
                }
                _provider.Save(chunk.Where(x => x.IsChanged()));
            },
            100,
            (percent) => Logger.Send(LogType.Information, "", $"Migrating Bill Statuses: {percent:F2}%")
        );
        
        Logger.Send(LogType.Information, "", "Migrating Bill Statuses complete");
    }
}
