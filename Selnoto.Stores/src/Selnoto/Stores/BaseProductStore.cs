/*
 * Recalculates stored product nett costs when a component product or a supplier price changes.
 * UpdateProductComponentCost finds the products that list the given product as a price component,
 * sums the nett cost of each one's components and saves a nett cost derived from its pricing
 * strategy and base cost. UpdateDefaultSupplierPricing copies a supplier product's cost price and
 * tax code onto a matching product; if that changes it, the product is saved and handed to
 * UpdateProductComponentCost.
 */
using Selnoto.Classes;

using ObmeLor.Core;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnoto.Stores;

public class BaseProductStore<T> : BaseStore<T> where T : Entity, new()
{
    private struct ProdInfo
    {
        public Guid ProductID;
        public ProductPricingStrategy Strategy;
        public double BaseCost;
    }

    protected void UpdateProductComponentCost(Product entity)
    {
        var table = Provider.Query<ProductPriceComponent>(Filter<ProductPriceComponent>.Where(x => x.Component.ID).IsEqualTo(entity.ID), Columns.None<ProductPriceComponent>().Add(x => x.ID).Add(x => x.Product.ID).Add(x => x.Product.PricingStrategy).Add(x => x.Product.BaseCost));
        // No product uses this one as a component, so there is nothing to recalculate.
        if (!table.Rows.Any())
            return;

        // Distinct compares the struct's three fields by value, so a product that lists this
        // component twice yields one entry.
        var prodinfo = table.Rows.Select(x => new ProdInfo { ProductID = x.Get<ProductPriceComponent, Guid>(c => c.Product.ID, true), Strategy = x.Get<ProductPriceComponent, ProductPricingStrategy>(c => c.Product.PricingStrategy, true), BaseCost = x.Get<ProductPriceComponent, double>(c => c.Product.BaseCost, true) }).Distinct().ToArray();
        var prodids = prodinfo.Select(x => x.ProductID).ToArray();
        var components =
            Provider.Query<ProductPriceComponent>(
                Filter<ProductPriceComponent>.Where(x => x.Product.ID).InList(prodids),
                Columns.None<ProductPriceComponent>()
                    .Add(x => x.Product.ID)
                    .Add(x => x.NettCost));

        List<Product> products = new();
        foreach (var info in prodinfo)
        {
            double compcost = 0;
            // Sums nett cost over every component row of this product; for example, components
            // costing 2.5 and 4 give compcost 6.5.
            components
                .Rows.Where(r => r.Get<ProductPriceComponent, Guid>(c => c.Product.ID, true).Equals(info.ProductID))
                .Select(r => r.Get<ProductPriceComponent, double>(c => c.NettCost, true))
                .ToList().ForEach(x => compcost += x);

            // Products with the NotRecommended strategy keep their stored nett cost.
            if (info.Strategy == ProductPricingStrategy.NotRecommended)
                continue;
            // A new object carrying only the product's ID and recalculated NettCost stands for the
            // product to update.
            Product newprice = new Product
            {
                NettCost = Product.CalculateNettCost(info.Strategy, info.BaseCost, compcost)
            }.SetID(info.ProductID);
            products.Add(newprice);
        }

        Provider.Save(products);
    }

    protected void UpdateDefaultSupplierPricing(SupplierProduct entity)
    {
        // Matches products whose Supplier.ID equals the given entity's ID and that use default
        // supplier pricing.
        var suppliers = Provider.Query<Product>(
            Filter<Product>.Where(x => x.Supplier.ID).IsEqualTo(entity.ID).And(x => x.UseDefaultSupplierPricing)
                .IsEqualTo(true),
            Columns.Required<Product>().Add(x => x.ID).Add(x => x.PricingStrategy).Add(x => x.BaseCost).Add(x => x.ComponentCost).Add(x => x.NettCost));

        // Only the first matching row is updated.
        var supplier = suppliers.Rows.FirstOrDefault()?.ToObject<Product>();
        if (supplier != null)
        {
            supplier.BaseCost = entity.CostPrice;
            supplier.NettCost = Product.CalculateNettCost(supplier.PricingStrategy, supplier.BaseCost,
                supplier.ComponentCost);
            supplier.TaxCode.ID = entity.TaxCode.ID;
            // When the copied values equal the old ones, nothing is saved or passed on.
            if (supplier.IsChanged())
            {
                Provider.Save(supplier);
                // Runs after the save, so products using this one as a component are recalculated
                // next.
                UpdateProductComponentCost(supplier);
            }
        }
    }
}
