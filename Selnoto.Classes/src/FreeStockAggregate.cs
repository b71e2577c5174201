/*
 * Sums the Qty of StockMovements whose Product.ID matches the Product's ID. Only movements that
 * pass the CoreUtils.NotLinkValid test on their Job link are counted. For example, qualifying
 * movements of 10 and -3 give 7.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class FreeStockAggregate : CoreAggregate<Product, StockMovement, double>
{
    public override Expression<Func<StockMovement, double>> Aggregate => x => x.Qty;

    public override Filter<StockMovement> Filter
    {
        get { return CoreUtils.NotLinkValid(Filter<StockMovement>.Where(x => x.Job), Guid.Empty); }
    }

    public override Dictionary<Expression<Func<StockMovement, object>>, Expression<Func<Product, object>>> Links =>
        new()
        {
            { StockMovement => StockMovement.Product.ID, Product => Product.ID }
        };

    public override AggregateCalculation Calculation => AggregateCalculation.Sum;
}
