/*
 * Sums Qty over StockMovements linked through Product.ID with no Filter override, unlike
 * FreeStockAggregate, which filters on the Job link. Movements of 10 and -4 give 6.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class TotalStockAggregate : CoreAggregate<Product, StockMovement, double>
{
    public override Expression<Func<StockMovement, double>> Aggregate => x => x.Qty;

    public override Dictionary<Expression<Func<StockMovement, object>>, Expression<Func<Product, object>>> Links =>
        new()
        {
            { StockMovement => StockMovement.Product.ID, Product => Product.ID }
        };

    public override AggregateCalculation Calculation => AggregateCalculation.Sum;
}
