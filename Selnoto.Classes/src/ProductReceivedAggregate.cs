/*
 * Takes the Maximum of Date over StockMovements of type Receive linked through Product.ID, giving
 * each product its most recent receive date. ProductIssuedAggregate does the same for Issue
 * movements.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ProductReceivedAggregate : CoreAggregate<Product, StockMovement, DateTime>
{
    public override Expression<Func<StockMovement, DateTime>> Aggregate => x => x.Date;

    public override Filter<StockMovement> Filter
    {
        get { return Filter<StockMovement>.Where(x => x.Type).IsEqualTo(StockMovementType.Receive); }
    }

    public override Dictionary<Expression<Func<StockMovement, object>>, Expression<Func<Product, object>>> Links =>
        new()
        {
            { StockMovement => StockMovement.Product.ID, Product => Product.ID }
        };

    public override AggregateCalculation Calculation => AggregateCalculation.Maximum;
}
