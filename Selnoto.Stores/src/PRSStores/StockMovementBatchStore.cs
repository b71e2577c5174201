/*
 * Store for StockMovementBatch with no behaviour beyond BaseStore.
 */
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRSStores;
public class StockMovementBatchStore : BaseStore<StockMovementBatch>
{

}
