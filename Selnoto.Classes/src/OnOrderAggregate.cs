/*
 * Sums Qty over PurchaseOrderItem rows whose Product.ID equals the Product's ID. No Filter
 * override is declared, so items of 5 and 8 for one product give 13.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class OnOrderAggregate : CoreAggregate<Product, PurchaseOrderItem, double>
{
    public override Expression<Func<PurchaseOrderItem, double>> Aggregate => x => x.Qty;

    public override Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<Product, object>>> Links =>
        new()
        {
            { PurchaseOrderItem => PurchaseOrderItem.Product.ID, Product => Product.ID }
        };

    public override AggregateCalculation Calculation => AggregateCalculation.Sum;
}
