/*
 * Shows product integration sources in the shared mapping grid, matching each source to a Product
 * by its Code.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;
using ObmeLor.Client;
using PRS.Shared;

namespace PrivaTor.Integrations.Common;

public class ComponentIntegrationGrid : BaseIntegrationGrid<ProductIntegrationSource, Product, ProductLink>
{
    protected override DynamicGridColumns LoadColumns()
    {
        var result = base.LoadColumns();
        result.Insert<ProductIntegrationSource>(0, x => x.Quantity, 60, "Qty", "F2", Alignment.MiddleRight);
        result.Insert<ProductIntegrationSource>(1, x => x.Supplier, 100, "Supplier", "", Alignment.MiddleRight);
        result.Insert<ProductIntegrationSource>(2, x => x.Group, 100, "Group", "", Alignment.MiddleRight);
        // Qty, Supplier and Group go in front of Code; Pack, Style and Cost are each inserted at
        // Count - 1, just before the last column, so the order ends Description, Pack, Style, Cost
        // and then the product link column.
        result.Insert<ProductIntegrationSource>(result.Count - 1, x => x.Dimensions.UnitSize, 100, "Pack", "", Alignment.MiddleRight);
        result.Insert<ProductIntegrationSource>(result.Count - 1, x => x.Style, 100, "Style", "", Alignment.MiddleRight);
        result.Insert<ProductIntegrationSource>(result.Count - 1, x => x.Cost, 60, "Cost", "F2", Alignment.MiddleRight);
        return result;
    }
    protected override Expression<Func<Product, string>> EntityCode => x => x.Code;
}
