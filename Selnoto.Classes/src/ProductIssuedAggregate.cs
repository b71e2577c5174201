/*
 * Takes the Maximum of Date over StockMovements of type Issue linked through Product.ID, giving
 * each product the latest issue date. Receive movements and other types are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ProductIssuedAggregate : CoreAggregate<Product, StockMovement, DateTime>
{
    public override Expression<Func<StockMovement, DateTime>> Aggregate => x => x.Date;

    public override Filter<StockMovement> Filter
    {
        get { return Filter<StockMovement>.Where(x => x.Type).IsEqualTo(StockMovementType.Issue); }
    }

    public override Dictionary<Expression<Func<StockMovement, object>>, Expression<Func<Product, object>>> Links =>
        new()
        {
            { StockMovement => StockMovement.Product.ID, Product => Product.ID }
        };

    public override AggregateCalculation Calculation => AggregateCalculation.Maximum;
}
