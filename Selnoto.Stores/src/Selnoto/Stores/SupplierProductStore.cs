using ObmeLor.Core;
using Selnoto.Classes;
using System.Linq;
using System;

namespace Selnoto.Stores
{
    /// <summary>
    /// Prices supplier products from their matching supplier discount whenever their discount group
    /// or job changes. Before a batch is saved, every discount whose group and job appear in the
    /// batch is fetched in one query. Each changed product then takes the values of the discount
    /// that matches its own pair. After each save, the default supplier pricing is updated.
    /// </summary>
    public class SupplierProductStore : BaseProductStore<SupplierProduct>
    {
        protected override void BeforeSave(System.Collections.Generic.IEnumerable<SupplierProduct> entities)
        {
            base.BeforeSave(entities);

            // Only products whose DiscountGroup or Job ID was changed are repriced; the rest keep
            // their prices.
            var toupdate = entities.Where(x => x.DiscountGroup.HasOriginalValue(x => x.ID) || x.Job.HasOriginalValue(x => x.ID) ).ToArray();

            if (!toupdate.Any())
                return;

            // The two InList filters match any group and job combination from the batch, so the
            // exact pair is picked out below.
            var discounts = Provider.Query<SupplierDiscount>(FilterBuilder
                                .InList<SupplierDiscount, Guid>(
                                    FilterBuilder
                                        .InList<SupplierDiscount, Guid>(
                                            Filter<SupplierDiscount>
                                                .Where(x => x.Group.ID), toupdate.Select(x=>x.DiscountGroup.ID).Distinct().ToArray()
                                        )
                                        .And(x => x.Job.ID), toupdate.Select(x=>x.Job.ID).Distinct().ToArray()
                                ), Columns.Required<SupplierDiscount>()).ToArray<SupplierDiscount>();
            
            foreach (var update in toupdate)
            {
                var discount = discounts.FirstOrDefault(x => x.Group.ID == update.DiscountGroup.ID && x.Job.ID == update.Job.ID);
                // When no discount matches, the product keeps its current TradePrice and Discount.
                if (discount != null)
                {
                    // This has to be this way around because of the conditions for pricing within SupplierProduct!
                    if (discount.Group.Type == SupplierDiscountGroupType.Discount)
                    {
                        update.Discount = discount.Value;
                    }
                    else
                    {
                        // A non-Discount group type sets the trade price outright and zeroes the
                        // discount, the same rule SupplierDiscountStore applies.
                        update.TradePrice = discount.Value;
                        update.Discount = 0;
                    }
                }                    
            }

        }


        protected override void AfterSave(SupplierProduct entity)
        {
            base.AfterSave(entity);
            UpdateDefaultSupplierPricing(entity);
        }

        protected override void AfterDelete(SupplierProduct entity)
        {
            base.AfterDelete(entity);
        }
    }
}
