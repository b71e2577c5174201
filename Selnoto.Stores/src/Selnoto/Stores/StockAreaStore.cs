/*
 * Store that fills in a default warehouse for stock areas saved without a valid one.
 */
namespace Selnoto.Stores
{
    using Classes;

    using ObmeLor.Core;

    using System.Linq;

    public class StockAreaStore : BaseStore<StockArea>
    {
        protected override void BeforeSave(StockArea entity)
        {
            base.BeforeSave(entity);
            // Uses the ID of the first warehouse flagged Default; if there is none, the ID becomes
            // Guid.Empty.
            if (!entity.Warehouse.IsValid())
            {
                var warehouse =
                    Provider.Query<StockWarehouse>(Filter<StockWarehouse>.Where(x => x.Default).IsEqualTo(true),
                            Columns.None<StockWarehouse>().Add(x => x.ID)).Rows.Select(r => r.Get<StockWarehouse, System.Guid>(c => c.ID, true))
                        .FirstOrDefault();
                entity.Warehouse.ID = warehouse;
            }
        }
    }
}
