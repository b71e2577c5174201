/*
 * Counts the stock holdings linked to each stock location through StockHolding.Location.ID, using
 * Product.ID as the aggregated key, so the result reflects products held there.
 */
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Selnoto.Classes;

public class StockLocationHoldings : CoreAggregate<StockLocation, StockHolding, Guid>
{
    public override Expression<Func<StockHolding, Guid>> Aggregate => x => x.Product.ID;

    public override Dictionary<Expression<Func<StockHolding, object?>>, Expression<Func<StockLocation, object?>>> Links => new()
    {
        {StockHolding => StockHolding.Location.ID, StockLocation => StockLocation.ID}
    };

    public override AggregateCalculation Calculation => AggregateCalculation.Count;
}
