/*
 * Recalculates a bill's approval status whenever one of its approvals is saved or deleted. For
 * each affected bill it loads two things in parallel: the distinct statuses of all its approvals
 * and the bill itself. It derives the combined status with Bill.CalculateApprovalStatus and saves
 * the bill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;

namespace PRSStores;

public class BillApprovalStore: BaseStore<BillApproval>
{
    private void CheckBillApproval(Guid billId)
    {
        // An approval with no bill has nothing to recalculate.
        if (billId == Guid.Empty)
        {
            return;
        }

        var statusTask = Task.Run(() =>
        {
            return Provider.Query<BillApproval>(
                FilterBuilder.IsEqualTo(Filter<BillApproval>.Where(x => x.Bill.ID), billId),
                Columns.None<BillApproval>()
                    .Add(x => x.Status)
            ).ExtractValues<BillApproval, BillApprovalStatus>(x => x.Status)
                .Distinct().ToArray();
        });

        var billTask = Task.Run(() =>
        {
            return Provider.Query<Bill>(
                    FilterBuilder.IsEqualTo(Filter<Bill>.Where(x => x.ID), billId),
                    Columns.None<Bill>()
                        .Add(x => x.ID)
                        .Add(x => x.ApprovalStatus)
                ).ToObjects<Bill>().FirstOrDefault();
        });

        Task.WaitAll(statusTask, billTask);
        
        var approvalStatuses = statusTask.Result;
        var bill = billTask.Result;
        // A bill that cannot be found is skipped.
        if (bill == null)
            return;

        var status = Bill.CalculateApprovalStatus(approvalStatuses);
        if (status != bill.ApprovalStatus)
        {
            bill.ApprovalStatus = status;
        }
        Provider.Save(bill);
    }

    protected override void AfterSave(BillApproval entity)
    {
        base.AfterSave(entity);
        CheckBillApproval(entity.Bill.ID);
    }

    /// <summary>
    /// Batch saves recheck each bill once, however many of its approvals were in the batch; e.g.
    /// five approvals on two bills trigger two recalculations.
    /// </summary>
    protected override void AfterSave(IEnumerable<BillApproval> entities)
    {
        // Materialised once so the sequence is not enumerated twice.
        var l = entities as BillApproval[] ?? entities.ToArray();
        base.AfterSave(l);
        foreach (var id in l.Select(x => x.Bill.ID).Distinct().ToArray())
        {
            CheckBillApproval(id);
        }
    }

    protected override void AfterDelete(BillApproval entity)
    {
        base.AfterDelete(entity);
        CheckBillApproval(entity.Bill.ID);
    }
}
