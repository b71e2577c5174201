/*
 * Store hooks that keep bill-related records consistent around saves and deletes. When a bill
 * line's order item link changes, the matching purchase order item's BillLine is updated. A bill
 * is rejected if another bill from the same supplier has the same number, and a new bill is given
 * the default approval set. After every bill save, its approval records are rebuilt from the
 * approval set's employees, and an optional script can adjust that list first. The payment hooks
 * only call the base store.
 */
namespace Selnoto.Stores
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    
    using ObmeLor.Core;
    
    using Selnoto.Classes;

    using PRSStores;

    internal class BillLineStore : BaseStore<Selnoto.Classes.BillLine>
    {
        protected override void AfterSave(BillLine entity)
        {
            base.AfterSave(entity);

            // This runs only when OrderItem.ID changed in this save. If the new ID is set, the
            // query finds the newly linked purchase order item and points its BillLine at this
            // line. If the link was cleared, it finds the previously linked item and sets its
            // BillLine to empty.
            if (entity.OrderItem.HasOriginalValue(x => x.ID))
            {
                var oldOrderItemFilter = entity.OrderItem.ID != Guid.Empty
                    ? FilterBuilder.IsEqualTo(Filter<PurchaseOrderItem>.Where(x => x.ID), entity.OrderItem.ID)
                    : FilterBuilder.IsEqualTo(Filter<PurchaseOrderItem>.Where(x => x.ID), entity.OrderItem.GetOriginalValue(x => x.ID));

                var ordersItems = Provider.Query<PurchaseOrderItem>(
                    oldOrderItemFilter,
                    Columns.Required<PurchaseOrderItem>().Add(x => x.ID).Add(x => x.BillLine.ID)
                ).ToArray<PurchaseOrderItem>();
                
                foreach (var item in ordersItems)
                {
                    item.BillLine.ID = entity.OrderItem.ID != Guid.Empty ? entity.ID : Guid.Empty;
                }
                
                Provider.Save(ordersItems);
            }
        }
    }
    
    internal class BillPaymentStore : BaseStore<Selnoto.Classes.BillPayment>
    {
        protected override void BeforeSave(BillPayment entity)
        {
            base.BeforeSave(entity);
        }

        protected override void BeforeDelete(BillPayment entity)
        {
            base.BeforeDelete(entity);
        }
    }

    internal class BillStore : BaseStore<Selnoto.Classes.Bill>
    {
        protected override void BeforeSave(Bill entity)
        {
            base.BeforeSave(entity);

            // Bill numbers are unique per supplier. The query looks for a bill with a different ID
            // but the same Number and Supplier.ID. It runs only for new bills or when either field
            // changed, so saves that touch neither skip the query.
            if (entity.ID == Guid.Empty || entity.HasOriginalValue(x => x.Number) || entity.Supplier.HasOriginalValue(x => x.ID))
            {
                if (Provider
                    .Query<Bill>(
                        FilterBuilder
                            .IsNotEqualTo(
                                FilterBuilder.IsEqualTo(
                                    FilterBuilder.IsEqualTo(
                                        Filter<Bill>.Where(x => x.Number), entity.Number)
                                   .And(x => x.Supplier.ID), entity.Supplier.ID)
                               .And(x => x.ID), entity.ID
                           ),
                        Columns.None<Bill>().Add(x => x.ID)
                       )
                    .Rows.Count > 0
                   )
                {
                    throw new DuplicateCodeException(typeof(Bill), new Dictionary<string, object>
                    {
                        { "Number", entity.Number }
                    });
                }
            }

            // A new bill gets the first approval set flagged IsDefault. If there is none,
            // ApprovalSet keeps whatever the caller set.
            if (entity.ID == Guid.Empty)
            {
                var defaultApprovalSet = Provider.Query<BillApprovalSet>(
                    FilterBuilder.IsEqualTo(Filter<BillApprovalSet>.Where(x => x.IsDefault), true),
                    Columns.None<BillApprovalSet>().Add(x => x.ID)
                ).ToObjects<BillApprovalSet>().FirstOrDefault();
                
                if (defaultApprovalSet != null)
                {
                    entity.ApprovalSet.ID = defaultApprovalSet.ID;
                }
            }
        }
        
        /// <summary>
        /// Deletes only generated approvals (IsCustom false) for the bill, whatever their status.
        /// Custom approvals are kept.
        /// </summary>
        private void ClearBillApprovals(Bill bill)
        {
            var approvals = Provider.Query<BillApproval>(
                FilterBuilder.IsEqualTo(
                    FilterBuilder.IsEqualTo(
                        Filter<BillApproval>.Where(x => x.Bill.ID), bill.ID
                    ).And(x => x.IsCustom), false
                ),
                Columns.Required<BillApproval>().Add(x => x.ID)
            ).ToList<BillApproval>();
            
            Provider.Delete(approvals, UserID);
        }

        /// <summary>
        /// Reconciles the bill's approvals with its approval set, matching rows by Employee.ID. For
        /// example, say the current approvals are A (custom), B (generated, pending) and C
        /// (generated, approved), and the set holds B and D. The kept list is A and C, the set adds
        /// B and D, D is created, and nothing is deleted. If the set held only D, then B would be
        /// deleted and D created.
        /// </summary>
        private void UpdateBillApprovals(Bill bill)
        {
            if (bill.ID == Guid.Empty)
            {
                return;
            }
            
            // With no approval set, generated approvals are removed and custom ones stay.
            if (bill.ApprovalSet.ID == Guid.Empty)
            {
                ClearBillApprovals(bill);
                return;
            }
            
            var setApprovals =
                Provider.Query<BillApprovalSetEmployee>(
                    FilterBuilder.IsEqualTo(
                        Filter<BillApprovalSetEmployee>.Where(x => x.ApprovalSet.ID), bill.ApprovalSet.ID
                    ),
                    Columns.None<BillApprovalSetEmployee>().Add(x => x.Employee.ID),
                    new SortOrder<BillApprovalSetEmployee>(x => x.Sequence)
                ).ToArray<BillApprovalSetEmployee>();

            var currentBillApprovals =
                Provider.Query<BillApproval>(
                    FilterBuilder.IsEqualTo(
                        Filter<BillApproval>.Where(x => x.Bill.ID), bill.ID
                    ),
                    Columns.Required<BillApproval>()
                        .Add(x => x.Employee.ID)
                        .Add(x => x.IsCustom)
                        .Add(x => x.Status)
                ).ToList<BillApproval>();
                
            // From here on, any exception from the script, save or delete is logged and not
            // rethrown, so it does not escape AfterSave.
            try
            {
                var usableBillApprovals = new List<BillApproval>();
                foreach (var approval in currentBillApprovals)
                {
                    // A generated approval that is still pending survives only if the set or
                    // script still lists its employee.
                    if (approval.IsCustom || approval.Status != BillApprovalStatus.Pending)
                    {
                        usableBillApprovals.Add(approval);
                    }
                }
                
                var scriptBillApprovals = new List<BillApproval>();
                foreach (var approval in setApprovals)
                {
                    var a = new BillApproval();
                    a.Employee.CopyFrom(approval.Employee);
                    a.IsCustom = false;
                    scriptBillApprovals.Add(a);
                }
                
                // If the set has a script, it receives the bill and the candidate list and may
                // change that list before the comparison below.
                var updateApprovalsScript = BillApprovalSetStore.GetUpdateApprovalsScript(bill.ApprovalSet.ID);
                
                if (updateApprovalsScript != null)
                {
                    updateApprovalsScript.Execute(
                        "Module",
                        BillApprovalSet.UpdateBillApprovalsMethodName,
                        new object[] { bill, scriptBillApprovals }
                    );
                }
                
                var billApprovalsToCreate = new List<BillApproval>();
                var billApprovalsToDelete = new List<BillApproval>();
                
                var resultingBillApprovals = usableBillApprovals.ToList();
                foreach (var approval in scriptBillApprovals)
                {
                    resultingBillApprovals.Add(approval);
                    
                    // An employee who already has any approval on the bill gets no new row, so an
                    // existing pending or decided approval is not duplicated.
                    if (!currentBillApprovals.Any(x => x.Employee.ID == approval.Employee.ID))
                    {
                        billApprovalsToCreate.Add(approval);
                    }
                }

                // Current approvals whose employee is neither kept nor in the script's list are
                // deleted.
                foreach (var approval in currentBillApprovals)
                {
                    if (!resultingBillApprovals.Any(x => x.Employee.ID == approval.Employee.ID))
                    {
                        billApprovalsToDelete.Add(approval);
                    }
                }
                
                foreach (var approval in billApprovalsToCreate)
                {
                    approval.Bill.ID = bill.ID;
                }
                
                Provider.Save(billApprovalsToCreate);
                Provider.Delete(billApprovalsToDelete, UserID);
            }
            catch (Exception exception)
            {
                CoreUtils.LogException(UserID, exception, "Error running bill approval script");
            }
        }

        protected override void AfterSave(Bill entity)
        {
            base.AfterSave(entity);

            // The guard in UpdateBillApprovals skips a bill whose ID is still empty.
            UpdateBillApprovals(entity);
        }

        protected override void BeforeDelete(Bill entity)
        {
            base.BeforeDelete(entity);
            
            entity.Supplier.ID = Guid.Empty;
        }
    }
}
