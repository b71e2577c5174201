/*
 * After a foreign currency is saved, every supplier product whose supplier uses that currency is
 * reloaded in batches of 100. Each product's foreign currency price is marked as changed, and the
 * changed products are saved again.
 */
using System.Collections.Concurrent;
using System.Linq;
using System;
using System.Linq.Expressions;

using Selnoto.Classes;
using Selnoto.Stores;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;


namespace PRSStores
{
    public class ForeignCurrencyStore : BaseStore<ForeignCurrency>
    {
        protected override void AfterSave(ForeignCurrency entity)
        {
            base.AfterSave(entity);
            // The filter follows Supplier.Currency, so only products bought from suppliers using
            // this currency are touched. Only the columns read or written below are loaded.
            var queue = Provider.Query<SupplierProduct>(
                Filter<SupplierProduct>.Where(x => x.Supplier.Currency.ID).IsEqualTo(entity.ID),
                Columns.None<SupplierProduct>()
                    .Add<Guid>(x => x.ID)
                    .Add<Guid>(x => x.Supplier.Currency.ID)
                    .Add<double>(x => x.Supplier.Currency.ExchangeRate)
                    .Add<Guid>(x => x.TaxCode.ID)
                    .Add<double>(x => x.ForeignCurrencyPrice)
                    .Add<double>(x => x.TradePrice)
                    .Add<double>(x => x.Discount)
                    .Add<double>(x => x.CostPrice)).ToObjects<SupplierProduct>().ToQueue();
            
            while (queue.Any())
            {
                // Working through the queue 100 rows at a time keeps each Save call bounded.
                var results = queue.Dequeue(100).ToArray();
                
                foreach (var item in results)
                {
                    var oldForeignCurrencyPrice = item.ForeignCurrencyPrice;
                    
                    // A zero foreign price is derived from the local trade price. For example,
                    // TradePrice 10 and ExchangeRate 1.5 give 15. The tolerance is 0.00001.
                    if (CoreUtils.IsEffectivelyEqual(item.ForeignCurrencyPrice, 0, 0.00001F))
                        oldForeignCurrencyPrice = item.TradePrice * item.Supplier.Currency.ExchangeRate;
                    // Setting the price to zero and committing makes zero the baseline. Restoring
                    // the kept value then flags the property as changed, even when the number is
                    // the same as before.
                    item.ForeignCurrencyPrice = 0;
                    item.CommitChanges();
                    item.ForeignCurrencyPrice = oldForeignCurrencyPrice;
                    
                }
                // Products whose restored price is still zero compare equal to the committed
                // baseline, so they are left out of the save.
                Provider.Save(results.Where(x => x.IsChanged()));
            }
        }
    }
}
