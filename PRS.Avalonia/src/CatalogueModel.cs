/*
 * Builds a stock catalogue. Before loading, it adds a query for all product instances. After
 * loading, it replaces the StockHolding rows with one row per product, style and dimensions,
 * summing units across holdings. Product instances with no matching holding get a row of their own
 * with no units added.
 */
using System;
using System.Linq;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;
using ObmeLor.Clients;
using System.Collections.Generic;

namespace PRS.Avalonia;

public class CatalogueModel : CoreRepository<CatalogueModel, CatalogueShell, StockHolding>
{
    public CatalogueModel(IModelHost host, Func<Filter<StockHolding>> filter, Func<string>? filename = null) :
        base(host, filter, filename)
    {
    }

    protected override void DoAfterLoad(MultiQuery query)
    {
        // Both result sets are turned into arrays first, because the StockHolding table is then
        // cleared and refilled with merged rows.
        var products = query.Get<ProductInstance>().ToArray<ProductInstance>();
        var holdings = query.Get<StockHolding>().ToArray<StockHolding>();

        var result = query.Get<StockHolding>();
        result.Rows.Clear();

        // Rows are keyed by product ID, style ID and dimensions, so holdings that share all three
        // collapse into one row.
        var resultIndex = new Dictionary<(Guid,Guid,StockDimensions), CoreRow>();

        // Holdings
        foreach (var holding in holdings)
        {
            if (!resultIndex.TryGetValue((holding.Product.ID, holding.Style.ID, holding.Dimensions), out var row))
            {
                var value = new StockHolding();
                value.Style.CopyFrom(holding.Style);
                value.Dimensions.CopyFrom(holding.Dimensions);
                value.Product.CopyFrom(holding.Product);
                row = result.LoadRow(value);
                resultIndex.Add((holding.Product.ID, holding.Style.ID, holding.Dimensions), row);
            }
            // A new row starts from a fresh StockHolding, and each holding's units are added on.
            // For example, holdings of 3 and 5 units with the same key give one row of 8.
            var units = row.Get<StockHolding, double>(x => x.Units, true) + holding.Units;
            row.Set<StockHolding, double>(x => x.Units, units);
        }

        // Product instances only add rows for keys that no holding produced. They never change any
        // unit totals.
        foreach (var product in products)
        {
            if (!resultIndex.TryGetValue((product.Product.ID, product.Style.ID, product.Dimensions), out var row))
            {
                var value = new StockHolding();
                value.Style.CopyFrom(product.Style);
                value.Dimensions.CopyFrom(product.Dimensions);
                value.Product.CopyFrom(product.Product);
                row = result.LoadRow(value);
                resultIndex.Add((product.Product.ID, product.Style.ID, product.Dimensions), row);
            }
        }
        base.DoAfterLoad(query);
    }

    /// <summary>
    /// Adds an unfiltered ProductInstance query before the base load so that DoAfterLoad can read
    /// it.
    /// </summary>
    protected override void BeforeLoad(MultiQuery query)
    {
        query.Add<ProductInstance>(new Filter<ProductInstance>().All());
        base.BeforeLoad(query);
    }
}
