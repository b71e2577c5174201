/*
 * Sums Units over StockMovements flagged IsRemnant and linked through Product.ID.
 * ProductUnitAggregate sums the unflagged ones, so the two totals split a product's units; for
 * example, remnant movements of 4 and 2 give 6.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ProductRemnantAggregate : CoreAggregate<Product, StockMovement, double>
{
    public override Expression<Func<StockMovement, double>> Aggregate => x => x.Units;

    public override Filter<StockMovement> Filter
    {
        get { return Filter<StockMovement>.Where(x => x.IsRemnant).IsEqualTo(true); }
    }

    public override Dictionary<Expression<Func<StockMovement, object>>, Expression<Func<Product, object>>> Links =>
        new()
        {
            { StockMovement => StockMovement.Product.ID, Product => Product.ID }
        };

    public override AggregateCalculation Calculation => AggregateCalculation.Sum;
}
