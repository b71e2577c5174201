/*
 * Pushes a supplier discount's value onto the supplier products that share its group and job.
 * Before a saved discount moves to another job, the products under the old job are reset to zero.
 * After a job or value change, the current value goes onto the products under the new pair. Before
 * a delete, the stored pair is reset to zero.
 */
using ObmeLor.Core;
using Selnoto.Classes;
using System.Linq;
using System;

namespace Selnoto.Stores
{
    public class SupplierDiscountStore : BaseStore<SupplierDiscount>
    {
        protected override void BeforeSave(SupplierDiscount entity)
        {
            base.BeforeSave(entity);
            // A new discount has no products priced from it yet, so there is nothing to reset.
            if (entity.ID == Guid.Empty)
                return;

            if (entity.Job.HasOriginalValue(x => x.ID))
            {
                // Uses the original job ID, so the products tied to the old group and job pair are
                // cleared before the discount moves.
                UpdateSupplierProducts(entity.Group.ID, entity.Job.GetOriginalValue(x => x.ID), entity.Group.Type, 0);
            }
        }

        protected override void AfterSave(SupplierDiscount entity)
        {
            base.AfterSave(entity);
            // For example, moving a job from J1 to J2 resets (group, J1) in BeforeSave, then gives
            // (group, J2) the value here.
            if (entity.Job.HasOriginalValue(x => x.ID) || entity.HasOriginalValue(x => x.Value))
            {
                UpdateSupplierProducts(entity.Group.ID, entity.Job.ID, entity.Group.Type, entity.Value);
            }
        }

        protected override void BeforeDelete(SupplierDiscount entity)
        {
            base.BeforeDelete(entity);
            // Re-reads the stored row by ID, so the reset targets the group, job and type as
            // saved, not as edited.
            var query = Provider.Query<SupplierDiscount>(
                FilterBuilder.IsEqualTo<SupplierDiscount, Guid>(Filter<SupplierDiscount>.Where(x => x.ID), entity.ID),
                Columns.None<SupplierDiscount>()
                    .Add(x => x.Group.ID)
                    .Add(x => x.Job.ID)
                    .Add(x => x.Group.Type)
            );

            // Update products prices group / job where this supplier discount is being deleted
            foreach (var discount in query.ToArray<SupplierDiscount>())
            {
                UpdateSupplierProducts(discount.Group.ID, discount.Job.ID, discount.Group.Type, 0);
            }

        }


        /// <summary>
        /// Matches products on both group ID and job ID. A Discount-type group sets Discount to the
        /// value. Any other type sets TradePrice to the value and Discount to zero, so a value of 0
        /// clears the price.
        /// </summary>
        private void UpdateSupplierProducts(Guid groupid, Guid jobid, SupplierDiscountGroupType type, double value)
        {
            var query = Provider.Query<SupplierProduct>(
                FilterBuilder.IsEqualTo<SupplierProduct, Guid>(
                    FilterBuilder.IsEqualTo<SupplierProduct, Guid>(Filter<SupplierProduct>.Where(x => x.DiscountGroup.ID), groupid)
                        .And(x => x.Job.ID), jobid),
                Columns.Required<SupplierProduct>()
                    .Add(x => x.TradePrice)
                    .Add(x => x.Discount)
                    .Add(x => x.CostPrice)); // Makes CostPrice act as a cache so it skips having to recalculate the cost price

            var updated = query.ToArray<SupplierProduct>();

            foreach (var update in updated)
            {
                // For example, a Discount-type group with value 15 gives every matching product
                // Discount = 15.
                if (type == SupplierDiscountGroupType.Discount)
                {
                    update.Discount = value;
                }
                else
                {
                    update.TradePrice = value;
                    update.Discount = 0;
                }
            }

            Provider.Save(updated);
        }
    }
}
