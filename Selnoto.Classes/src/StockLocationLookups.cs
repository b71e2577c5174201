/*
 * Defines the default lookup for stock locations. It offers only active ones, sorted by code, and
 * shows ID, code, warehouse and area descriptions, and description.
 */
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class StockLocationLookups : EntityLookup<StockLocation>
    {
        /// <summary>
        /// The warehouse description is reached through Area rather than through the location's own
        /// Warehouse link.
        /// </summary>
        public override Columns<StockLocation> DefineColumns() => Columns.None<StockLocation>()
                                                                         .Add(x => x.ID, x => x.Code, x => x.Area.Warehouse.Description, x => x.Area.Description, x => x.Description);

        public override Filter<StockLocation> DefineFilter() => Filter<StockLocation>.Where(x => x.Active).IsEqualTo(true);

        public override SortOrder<StockLocation> DefineSortOrder() => new SortOrder<StockLocation>(x => x.Code);
    }
}
