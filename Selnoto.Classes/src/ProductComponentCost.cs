/*
 * Totals the NettCost of the ProductPriceComponent rows linked through Product.ID, so components
 * costing 12.5 and 7.5 give 20.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Viewing uses Product view rights, while both editing and deleting require Product edit rights.
/// </summary>
[EntitySecurity(CanView = typeof(CanView<Product>), CanEdit = typeof(CanEdit<Product>),
    CanDelete = typeof(CanEdit<Product>))]
public class ProductComponentCost : CoreAggregate<Product, ProductPriceComponent, double>
{
    public override Expression<Func<ProductPriceComponent, double>> Aggregate => x => x.NettCost;

    public override Dictionary<Expression<Func<ProductPriceComponent, object>>, Expression<Func<Product, object>>>
        Links =>
        new()
        {
            { ProductPriceComponent => ProductPriceComponent.Product.ID, Product => Product.ID }
        };

    public override AggregateCalculation Calculation => AggregateCalculation.Sum;
}
