/*
 * Defines how ProductDimensionUnit records are picked in lookups: with no filter, ordered by
 * Sequence, and with the unit's sizing flags, formula and format as columns.
 */
using System.Collections.Generic;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ProductDimensionUnitLookup : EntityLookup<ProductDimensionUnit>
{
    public override Filter<ProductDimensionUnit>? DefineFilter()
    {
        return null;
    }

    public override Columns<ProductDimensionUnit> DefineColumns()
    {
        return
            base.DefineColumns()
                .Add(x => x.Code)
                .Add(x => x.Description)
                .Add(x => x.HasLength)
                .Add(x => x.HasWidth)
                .Add(x => x.HasHeight)
                .Add(x => x.HasWeight)
                .Add(x => x.HasQuantity)
                .Add(x => x.Formula)
                .Add(x => x.Format);
    }

    public override SortOrder<ProductDimensionUnit>? DefineSortOrder()
    {
        return new SortOrder<ProductDimensionUnit>(x => x.Sequence, SortDirection.Ascending);
    }

    /// <summary>
    /// Shows only the Description and ignores exclude. A values dictionary without a Description
    /// key throws KeyNotFoundException.
    /// </summary>
    public override string FormatLookup(Dictionary<string, object> values, IEnumerable<string> exclude)
    {
        return $"{values["Description"]}";
    }
}
