/*
 * After a product is saved, recalculates component costs when its net cost changed and copies its
 * unit of measure onto stock records when the unit reference changed; deletion also recalculates
 * costs. The unit update finds the persistent, non-auto stock entity types once and caches them in
 * a static list. It then loads, edits and saves each type's records for the product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Stores;

public class ProductStore : BaseProductStore<Classes.Product>
{
    /// <summary>
    /// Null until the first unit change, then reused by every instance.
    /// </summary>
    private static List<Type>? _stockentitytypes;
    
    protected override void AfterSave(Classes.Product entity)
    {
        base.AfterSave(entity);

        if (entity.HasOriginalValue(nameof(Classes.Product.NettCost)))
        {
            UpdateProductComponentCost(entity);
        }

        if (entity.UnitOfMeasure.HasOriginalValue(nameof(entity.UnitOfMeasure.ID)))
        {
            UpdateProductUOMs(entity);
        }
    }

    private void UpdateProductUOMs(Classes.Product entity)
    {
        // Returns early when the original ID, or the current ID if none was recorded, is
        // Guid.Empty.
        if (entity.GetOriginalValue(x => x.ID, entity.ID) == Guid.Empty) return;
        
        if (_stockentitytypes is null)
        {
            _stockentitytypes = CoreUtils.TypeList(x => x.IsSubclassOf(typeof(Classes.StockEntity)) &&
                                                        !CoreUtils.HasAttribute<AutoEntity>(x) &&
                                                        CoreUtils.HasInterface<IPersistent>(x));
        }
        
        // If no unit matches, a blank unit is copied onto the stock records.
        var unit = Provider.Query<Classes.ProductDimensionUnit>(
            Filter<Classes.ProductDimensionUnit>.Where(x => x.ID).IsEqualTo(entity.UnitOfMeasure.ID),
            null, null, null, false, false).ToObjects<Classes.ProductDimensionUnit>().FirstOrDefault() ?? new Classes.ProductDimensionUnit();

        foreach (var type in _stockentitytypes)
        {
            var stockentities =
                Provider
                    .Query(type, FilterBuilder.IsEqualTo<Classes.StockEntity, Guid>(Filter<Classes.StockEntity>.Where(x => x.Product.ID), entity.ID),
                        Columns.None<Classes.StockEntity>().Add(x => x.ID).AddSubColumns(x => x.Dimensions, null))
                    .ToArray(type)
                    .Cast<Classes.StockEntity>().ToArray();

            foreach (var stockentity in stockentities)
            {
                stockentity.Dimensions.Unit.CopyFrom(unit);
            }

            // Records already on this unit are unchanged by the copy, so they are not written
            // again.
            Provider.Save(type, stockentities.Where(x => x.IsChanged()));
        }
    }

    protected override void AfterDelete(Classes.Product entity)
    {
        base.AfterDelete(entity);
        
        UpdateProductComponentCost(entity);
    }
}
