/*
 * Header, Costing and the Obsolete-marked Unused; five aliases map onto Header or Costing, none
 * onto Unused.
 */
using System;

namespace Selnoto.Classes
{
    public enum QuoteCostSheetItemLineType
    {
        Header = 0,
        Costing = 1,
        [Obsolete]
        Unused = 2,
        Kit = Header, Title = Header, Product = Costing, Item = Costing, Stock = Costing
    }
}
