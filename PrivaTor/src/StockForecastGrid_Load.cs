/*
 * Loads the stock forecast rows by running seven queries in one batch and merging their results
 * into one StockForecastItem per product, style and converted dimensions. Product instances,
 * holdings, purchase order lines and their allocations, approved job BOM lines and issue movements
 * each add to that item's figures after their quantities are converted with DimensionUtils.
 * Records linked to a job are also tracked per job, and per-job BOM figures are floored at zero
 * before being totalled. The supplier product list is kept on the grid for later row checks, and
 * the items are sorted by product code and handed back as a CoreTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using PRSDimensionUtils;

namespace PrivaTor;

public partial class StockForecastGrid
{
    /// <summary>
    /// The sort argument is not used; rows are ordered by product code instead. The action callback
    /// receives either the finished table or the query error.
    /// </summary>
    protected override void Reload(
        Filters<StockForecastItem> criteria, Columns<StockForecastItem> columns, ref SortOrder<StockForecastItem>? sort,
        CancellationToken token, Action<CoreTable?, Exception?> action)
    {
        // Builds a query limited to the selected product groups and to records with no job or a
        // job in JobIDs, ANDed with any extra filter. It always fetches the product, group, job,
        // style and dimension columns needed to build an item key, plus any extra columns passed
        // in.
        KeyedQueryDef<T> FetchData<T>(Filter<T>? filter = null, Columns<T>? columns = null) where T : Entity, IJobMaterial, IRemotable, IPersistent, new() =>
            new KeyedQueryDef<T>(
                Filter<T>.And(
                    FilterBuilder.InList(Filter<T>.Where(x => x.Product.Group.ID), GroupIDs)
                        .And(FilterBuilder.IsEqualTo(
                            FilterBuilder.InList(Filter<T>.Where(x => x.Job.ID), JobIDs).Or(x => x.Job.ID),
                            Guid.Empty)),
                    filter),
                Columns.None<T>()
                    .Add(x => x.Product.ID)
                    .Add(x => x.Product.Group.ID)
                    .Add(x => x.Job.ID)
                    .Add(x => x.Style.ID)
                    .AddDimensionsColumns(x => x.Dimensions)
                    .Add(x => x.Dimensions.UnitSize)
                    .Add(x => x.Dimensions.Value)
                    .AddRange(columns ?? []),
                null,
                null);

        // Results are read back by entity type, so each query below feeds exactly one of the merge
        // loops.
        Client.QueryMultiple((results, error) =>
            {
                // With no results the error goes to the caller and nothing is built.
                if (results is null)
                {
                    action(null, error);
                    return;
                }

                // Items are keyed on product, style and dimensions, so every record source below
                // adds into the same item when those match.
                var items = new Dictionary<ItemKey, StockForecastItem>();

                // Creates an item the first time a key is seen, seeding its product, style and
                // dimensions from the key.
                StockForecastItem GetItem(ItemKey key)
                {
                    if (!items.TryGetValue(key, out var item))
                    {
                        item = new StockForecastItem();
                        item.Product.ID = key.ProductID;
                        item.Style.ID = key.StyleID;
                        item.Dimensions.CopyFrom(key.Dimensions);
                        items[key] = item;
                    }
                    return item;
                }

                // Static helper that builds the same key as calling the ItemKey constructor
                // directly.
                static ItemKey CreateKey(Guid productid, Guid styleid, StockDimensions dimensions) =>
                    new(productid, styleid, dimensions);

                // Fetch all our products
                
                foreach (var instance in results.GetArray<ProductInstance>())
                {
                    // Dimensions are copied into a fresh object so the conversion below leaves the
                    // instance's own dimensions as loaded.
                    var dimensions = new StockDimensions();
                    dimensions.CopyFrom(instance.Dimensions);
                    // Minimum stock only counts when the instance has a custom stock level;
                    // otherwise it contributes 0.
                    double minimumStock = instance.MinimumStock.CustomStockLevel ? instance.MinimumStock.StockLevel : 0;
                    var cost = instance.AverageCost;

                    // Convert everything to the right UnitSize
                    DimensionUtils.ConvertDimensions(dimensions, ref minimumStock, ref cost, Client<ProductDimensionUnit>.Provider);

                    // Several instances can convert to the same key; their settings are then
                    // merged into one item.
                    var item = GetItem(new ItemKey(instance.Product.ID, instance.Style.ID, dimensions));

                    // With custom usage off, the global property is used (0 if none), and across
                    // merged instances the largest value wins, e.g. instances with 30 and 60 usage
                    // days give 60.
                    item.UsageDays = Math.Max(item.UsageDays,
                        instance.MinimumStock.CustomUsage
                            ? instance.MinimumStock.UsageDays
                            : GlobalProperties?.UsageDays ?? 0);
                    item.UsageFactor = Math.Max(item.UsageFactor,
                        instance.MinimumStock.CustomUsage
                            ? instance.MinimumStock.UsageFactor
                            : GlobalProperties?.UsageFactor ?? 0);
                    item.StockFactor = Math.Max(item.StockFactor,
                        instance.MinimumStock.CustomUsage
                            ? instance.MinimumStock.StockFactor
                            : GlobalProperties?.StockFactor ?? 0);
                    // The item is marked custom if any merged instance has a custom stock level,
                    // while minimum stock is summed across them.
                    item.CustomMinStock |= instance.MinimumStock.CustomStockLevel;
                    item.MinStock += minimumStock;
                    item.ProductInstances.Add(instance);
                }

                // Holdings come only from the selected groups and from jobs in JobIDs or no job,
                // through FetchData.
                foreach (var row in results.Get<StockHolding>().Rows)
                {
                    var holding = row.ToObject<StockHolding>();
                    DimensionUtils.ConvertDimensions(holding, x => x.Dimensions, x => x.Units, x => x.AverageValue,
                        Client<ProductDimensionUnit>.Provider);
                    var item = GetItem(CreateKey(holding.Product.ID, holding.Style.ID, holding.Dimensions));
                    // Holdings with no job are general stock; job holdings go to the job total and
                    // to that job's own entry.
                    if (holding.Job.ID == Guid.Empty)
                    {
                        item.GenStock += holding.Units;
                    }
                    else
                    {
                        item.JobStock += holding.Units;
                        item.AddJobStock(holding.Job.ID, holding.Units);
                    }
                }

                // Keyed by ID so allocations can find and reduce their purchase order line; the
                // ID, Qty and Cost columns were added to the query for this.
                var purchaseorders = results.GetObjects<PurchaseOrderItem>().ToDictionary(x => x.ID);
                foreach (var poi in purchaseorders.Values)
                {
                    // Lines are converted before allocations are subtracted, so the remainder is
                    // worked out on converted quantities.
                    DimensionUtils.ConvertDimensions(poi, x => x.Dimensions, x => x.Qty, x => x.Cost,
                        Client<ProductDimensionUnit>.Provider);
                }

                // Allocations are queried by product group only, not by job.
                foreach (var row in results.Get<PurchaseOrderItemAllocation>().Rows)
                {
                    var allocation = row.ToObject<PurchaseOrderItemAllocation>();
                    // The converted quantity is stored back on the allocation; the converted cost
                    // is not kept.
                    allocation.Quantity = DimensionUtils.ConvertDimensions(allocation.Item.Dimensions, allocation.Quantity,
                        allocation.Item.Cost, Client<ProductDimensionUnit>.Provider).Quantity;
                    var item = GetItem(new(allocation.Item.Product.ID, allocation.Item.Style.ID,
                        allocation.Item.Dimensions));
                    // Allocated quantities count as general or job orders depending on the
                    // allocation's job, not the order line's.
                    if (allocation.Job.ID == Guid.Empty)
                    {
                        item.GenPO += allocation.Quantity;
                    }
                    else
                    {
                        item.JobPO += allocation.Quantity;
                        item.AddJobPO(allocation.Job.ID, allocation.Quantity);
                    }
                    // The allocated quantity is taken off its order line so it is not counted
                    // twice; e.g. a line of 10 with 4 allocated to a job leaves 6. If the line was
                    // excluded by the job filter, nothing is subtracted.
                    if (purchaseorders.TryGetValue(allocation.Item.ID, out var poi))
                    {
                        poi.Qty -= allocation.Quantity;
                    }
                }
                // Whatever is left on each line counts towards the line's own job, or general
                // orders when it has none.
                foreach (var poi in purchaseorders.Values)
                {
                    var item = GetItem(new(poi.Product.ID, poi.Style.ID, poi.Dimensions));
                    if (poi.Job.ID == Guid.Empty)
                    {
                        item.GenPO += poi.Qty;
                    }
                    else
                    {
                        item.JobPO += poi.Qty;
                        item.AddJobPO(poi.Job.ID, poi.Qty);
                    }
                }

                // Calculate BOM balances...
                foreach (var row in results.Get<JobBillOfMaterialsItem>().Rows)
                {
                    // Only lines from approved BOMs are fetched, since the query excludes an
                    // Approved date of DateTime.MinValue.
                    var bom = row.ToObject<JobBillOfMaterialsItem>();
                    DimensionUtils.ConvertDimensions(bom, x => x.Dimensions, x => x.Quantity, x => x.UnitCost,
                        Client<ProductDimensionUnit>.Provider);
                    var item = GetItem(CreateKey(bom.Product.ID, bom.Style.ID, bom.Dimensions));
                    item.AddJobBOM(bom.Job.ID, bom.Quantity);
                }

                // Stock movements for usage calculations
                foreach (var row in results.Get<StockMovement>().Rows)
                {
                    // Only movements of type Issue are fetched.
                    var movement = row.ToObject<StockMovement>();
                    DimensionUtils.ConvertDimensions(movement, x => x.Dimensions, x => x.Units, x => x.Cost,
                        Client<ProductDimensionUnit>.Provider);
                    var item = GetItem(CreateKey(movement.Product.ID, movement.Style.ID, movement.Dimensions));
                    if (movement.Job.ID == Guid.Empty)
                    {
                        // The look-back window is UsageDays times UsageFactor days; with a zero
                        // window no general usage is added.
                        var period = item.UsageDays * item.UsageFactor;
                        if (!CoreUtils.IsEffectivelyEqual(period, 0.0))
                        {
                            // Only issues dated within the window from today count; e.g. 30 days
                            // and factor 2 gives a 60-day window.
                            if (DateTime.Today.Subtract(movement.Date) <= TimeSpan.FromDays(period))
                            {
                                // The sign is flipped and divided by the factor, so an issue of
                                // -12 units with factor 2 adds 6 to usage.
                                item.Usage += -movement.Units / item.UsageFactor;
                            }
                        }
                    }
                    else
                    {
                        // Job issues are added to that job's BOM figure, so an issue recorded with
                        // negative units lowers what the job still needs.
                        item.AddJobBOM(movement.Job.ID, movement.Units);
                    }
                }

                // Kept on the grid so the UI component can check rows against the selected
                // suppliers.
                _supplierProducts = results.GetArray<SupplierProduct>();

                Items = items.Values.ToList();
                foreach (var item in Items)
                {
                    foreach (var (jobid, _) in item.JobInfo)
                    {
                        // A job whose issues exceed its BOM would go negative; it is floored at 0,
                        // e.g. BOM 5 with -8 issued becomes 0 rather than -3.
                        item.JobInfo[jobid].BOM = Math.Max(item.JobInfo[jobid].BOM, 0);
                    }
                    // The job BOM total is the sum of the floored per-job figures, so one job's
                    // surplus never offsets another's shortfall.
                    item.JobBOM = item.JobInfo.Sum(x => x.Value.BOM);
                }

                // Product.Code is not in any query's columns, so sorting comes after the foreign
                // properties are loaded.
                Items.LoadForeignProperties(columns);

                Items.Sort((a, b) => a.Product.Code.CompareTo(b.Product.Code));

                // The table takes the requested columns and one row per item, and is passed on
                // with no error.
                var data = new CoreTable();
                data.LoadColumns(columns);
                data.LoadRows(Items);
                action(data, null);
            },
            new KeyedQueryDef<ProductInstance>(
                FilterBuilder.InList(Filter<ProductInstance>.Where(y => y.Product.Group.ID), GroupIDs),
                Columns.None<ProductInstance>()
                .Add(y => y.Product.ID)
                .Add(y => y.Style.ID)
                .AddDimensionsColumns(y => y.Dimensions)
                .Add(y => y.Dimensions.UnitSize)
                .Add(y => y.Dimensions.Value)
                .Add(y => y.MinimumStock.StockLevel)
                .Add(y => y.MinimumStock.CustomStockLevel)
                .Add(y => y.MinimumStock.CustomUsage)
                .Add(y => y.MinimumStock.UsageDays)
                .Add(y => y.MinimumStock.UsageFactor)
                .Add(y => y.MinimumStock.StockFactor)
                .Add(y => y.AverageCost), null, null),
            FetchData<StockHolding>(),
            FetchData<JobBillOfMaterialsItem>(FilterBuilder.IsNotEqualTo(Filter<JobBillOfMaterialsItem>.Where(y => y.BillOfMaterials.Approved),
                DateTime.MinValue)),
            FetchData<StockMovement>(FilterBuilder.IsEqualTo(Filter<StockMovement>.Where(y => y.Type), StockMovementType.Issue)),
            FetchData<PurchaseOrderItem>(null, Columns.None<PurchaseOrderItem>().Add(y => y.ID).Add(y => y.Qty).Add(y => y.Cost)),
            new KeyedQueryDef<PurchaseOrderItemAllocation>(
                FilterBuilder.InList(Filter<PurchaseOrderItemAllocation>.Where(y => y.Item.Product.Group.ID), GroupIDs),
                Columns.None<PurchaseOrderItemAllocation>()
                    .Add(y => y.Item.ID)
                    .Add(y => y.Item.Product.ID)
                    .Add(y => y.Item.Style.ID)
                    .AddDimensionsColumns(y => y.Item.Dimensions)
                    .Add(y => y.Item.Cost)
                    .Add(y => y.Job.ID)
                    .Add(y => y.Quantity),
                null, null),
            new KeyedQueryDef<SupplierProduct>(
                null,
                Columns.None<SupplierProduct>()
                    .Add(y => y.Product.ID)
                    .Add(y => y.Style.ID)
                    .Add(y => y.Supplier.ID),
                null,
                null));
    }
}
