/*
 * Turns forecast order data into a WPF grid of stock ordering rows, one column set per supplier,
 * and picks for each row a supplier product and an order quantity. Setting OrderData comes first.
 * The first LoadColumns call runs LoadData, which queries the supplier products of the ordered
 * products, builds the supplier list and calls CalculateQuantities. Suppliers, the three
 * per-supplier column arrays and each item's quantity array all share the same supplier index.
 * Changing OrderType, CombineMode or OrderStrategy recalculates the rows. While the _observing
 * flag is off, quantity change events and Changed notifications are held back. Results then reads
 * out the positive order lines for each supplier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Selnoto.Classes;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using PRSDimensionUtils;

using PrivaTor.Panels.StockForecast.OrderScreen;

using Syncfusion.XlsIO;

using ObmeLor.Clients;
using ObmeLor.Wpf;

namespace PrivaTor;

public class StockForecastOrderingGrid : DynamicItemsListGrid<StockOrderingItem>, ISpecificGrid
{
    /// <summary>
    /// Source rows for the grid. The property setters below only recalculate while this is
    /// non-null, but LoadData reads it without a check, so it must be set before columns are first
    /// loaded.
    /// </summary>
    public IList<StockForecastOrderData>? OrderData { get; set; }

    /// <summary>
    /// Every supplier product whose product appears in OrderData and whose supplier is set.
    /// Products created from the context menu or the New Supplier menu are appended here, so they
    /// show up as candidates without a new query.
    /// </summary>
    private List<SupplierProduct> SupplierProducts = [];
    /// <summary>
    /// Position in this array is the supplier index used by the column arrays, by
    /// StockOrderingItem.GetQuantity and by Results. The New Supplier menu only ever appends to it,
    /// so existing indices stay valid.
    /// </summary>
    private SupplierLink[] Suppliers = [];

    /// <summary>
    /// Built by InitialiseSupplierColumn, so after LoadColumns they have the same length as
    /// Suppliers. GetCellBackground finds a supplier index by looking a column up in
    /// QuantityColumns and CostColumns.
    /// </summary>
    private DynamicActionColumn[] SupplierProductColumns = [];
    private DynamicActionColumn[] QuantityColumns = [];
    private DynamicActionColumn[] CostColumns = [];

    /// <summary>
    /// Caches filled by LoadJobData and LoadJobRequiData, which only query IDs not already present.
    /// Entries are never removed, so details loaded in one combine mode are reused after switching
    /// to another.
    /// </summary>
    private readonly Dictionary<Guid, Job> JobDetails = [];
    private readonly Dictionary<Guid, JobRequisitionItem> JobRequiDetails = [];

    /// <summary>
    /// Every quantity cell that is created adds its control here so that an OrderType change can
    /// rebuild them all. The list is only cleared when the supplier columns are rebuilt.
    /// </summary>
    private List<StockForecastOrderingGrid.QuantityControl> QuantityControls = [];

    private StockForecastOrderingType _orderType = StockForecastOrderingType.Breakup;
    public StockForecastOrderingType OrderType
    {
        get => _orderType;
        // Unlike the other two setters, this one does nothing when the value is unchanged.
        // Otherwise it rebuilds the items, refreshes the frozen column count and switches every
        // existing quantity control to the editor for the new mode before refreshing.
        set
        {
            if (_orderType != value)
            {
                _orderType = value;
                if (OrderData != null)
                {
                    CalculateQuantities(true);
                    UIComponent.Update();
                    foreach (var control in QuantityControls)
                        control.UpdateControl(OrderType);
                    Refresh(true, true);
                }
            }
        }
    }

    private StockForecastOrderingStrategy orderStrategy;
    public StockForecastOrderingStrategy OrderStrategy
    {
        get => orderStrategy;
        // Overrides every row's strategy with the grid-wide one and clears any manual product
        // choice. It keeps the current items but gives them fresh quantities, so manual quantity
        // edits are discarded.
        set
        {
            orderStrategy = value;
            if (OrderData != null)
            {
                foreach (var item in Items)
                {
                    item.OrderStrategy = CastOrderStrategyToProductOrderStrategy(value, item.Product.OrderStrategy);
                    item.CustomStrategy = false;
                }
                CalculateQuantities(false);
                Refresh(false, true);
            }
        }
    }

    private StockForecastCombineMode _combineMode;
    public StockForecastCombineMode CombineMode
    {
        get => _combineMode;
        // The combine mode decides how many rows each order data item becomes, so the items are
        // recreated. The frozen column count is then adjusted for the job and requisition columns
        // that LoadColumns adds in the split modes.
        set
        {
            _combineMode = value;
            if (OrderData != null)
            {
                CalculateQuantities(true);
                UIComponent.Update();
                Refresh(true, true);
            }
        }
    }

    /// <summary>
    /// Maps the grid-wide strategy onto a row's strategy. Any value not listed falls back to
    /// defaultValue, which callers pass as the product's own OrderStrategy.
    /// </summary>
    private static Selnoto.Classes.SupplierProductOrderStrategy CastOrderStrategyToProductOrderStrategy(StockForecastOrderingStrategy strategy, Selnoto.Classes.SupplierProductOrderStrategy defaultValue)
        => strategy switch
        {
            StockForecastOrderingStrategy.Exact => Selnoto.Classes.SupplierProductOrderStrategy.Exact,
            StockForecastOrderingStrategy.LowestOverallPrice => Selnoto.Classes.SupplierProductOrderStrategy.LowestOverallPrice,
            StockForecastOrderingStrategy.LowestUnitPrice => Selnoto.Classes.SupplierProductOrderStrategy.LowestUnitPrice,
            StockForecastOrderingStrategy.LowestOverstock => Selnoto.Classes.SupplierProductOrderStrategy.LowestOverstock,
            StockForecastOrderingStrategy.RoundUp => Selnoto.Classes.SupplierProductOrderStrategy.RoundUp,
            _ => defaultValue,
        };

    /// <summary>
    /// Sums every row's total for the current order type, across all suppliers.
    /// </summary>
    public double TotalQuantity => Items.Sum(x => x.GetTotalQuantity(OrderType));

    /// <summary>
    /// Lazily yields one result per supplier and row with a chosen supplier product and a positive
    /// OrderTotal, grouped by supplier in Suppliers order. In StockOrder mode the result carries no
    /// breakups. In Breakup mode it carries only positive breakups that name a job, so a general
    /// stock share still counts in OrderTotal but gets no breakup entry.
    /// </summary>
    public IEnumerable<StockForecastOrderingResult> Results
    {
        get
        {
            for (var supplierIdx = 0; supplierIdx < Suppliers.Length; supplierIdx++)
            {
                var supplier = Suppliers[supplierIdx];
                foreach (var item in Items)
                {
                    var qty = item.GetQuantity(supplierIdx);
                    if (qty.SupplierProduct != null)
                    {
                        if (OrderType == StockForecastOrderingType.StockOrder)
                        {
                            if (qty.OrderTotal > 0)
                                yield return new StockForecastOrderingResult(
                                    supplier,
                                    [],
                                    item,
                                    qty.OrderTotal,
                                    qty.SupplierProduct
                                );
                        }
                        else
                        {
                            if (qty.OrderTotal > 0)
                            {
                                var breakups = new List<StockForecastOrderData.QuantityBreakup>();
                                foreach (var (key, quantity) in qty.Breakups)
                                {
                                    // Breakups keyed by the empty job ID stand for general stock
                                    // and are dropped here.
                                    if (quantity > 0 && key.JobID != Guid.Empty)
                                        breakups.Add(new StockForecastOrderData.QuantityBreakup(
                                            key.JobID,
                                            key.RequiID,
                                            "",
                                            quantity
                                        ));
                                }
                                yield return new StockForecastOrderingResult(
                                    supplier,
                                    breakups,
                                    item,
                                    qty.OrderTotal,
                                    qty.SupplierProduct
                                );
                            }
                        }
                    }
                }
            }
        }
    }

    public StockForecastOrderingGrid()
        : base()
    {
        HiddenColumns.Add(x => x.Product.Image.ID);
        HiddenColumns.Add(x => x.Style.Code);
    }

    private StockForecastOrderingGrid.Component? _uiComponent;
    /// <summary>
    /// Created on first use, so the property setters and CreateUIComponent work on the same
    /// instance whichever runs first.
    /// </summary>
    private StockForecastOrderingGrid.Component UIComponent => _uiComponent ??= new Component(this);
    protected override IDynamicGridUIComponent<StockOrderingItem> CreateUIComponent()
    {
        return UIComponent;
    }

    /// <summary>
    /// Cleared by CalculateQuantities and the New Supplier menu during bulk rebuilds so that each
    /// quantity's Changed handler and Changed do nothing, then set again before a single DoChanged.
    /// </summary>
    private bool _observing = true;
    private void SetObserving(bool observing)
    {
        _observing = observing;
    }
    protected override void Changed()
    {
        if (_observing)
            base.Changed();
    }

    /// <summary>
    /// Clears the base options and turns on only row filtering and multi-select. SetStyle acts on
    /// all selected rows.
    /// </summary>
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        options.Clear();
        options.FilterRows = true;
        options.MultiSelect = true;
    }

    /// <summary>
    /// Runs once, on the first LoadColumns call. The query filter keeps supplier products of the
    /// ordered products that have a supplier, sorted by supplier code. The supplier list and the
    /// row quantities are then derived from that result.
    /// </summary>
    private void LoadData()
    {
        var columns = Columns.None<SupplierProduct>()
            .Add(x => x.ID)
            .Add(x => x.Supplier.ID)
            .Add(x => x.Product.ID)
            .Add(x => x.StyleGroup.ID)
            .Add(x => x.StyleGroup.Code)
            .Add(x => x.Style.ID)
            .Add(x => x.Style.Code)
            .Add(x => x.Job.ID)
            .Add(x => x.Job.JobNumber)
            .Add(x => x.ForeignCurrencyPrice)
            .Add(x => x.CostPrice);
        // Dimension columns are needed because AvailableSupplierProducts compares dimensions and
        // CalculateSupplierProductRequiredQuantity converts them. Supplier.Code feeds the sort and
        // the column group headers.
        columns = Dimensions.AddDimensionsColumns(columns, x => x.Dimensions);
        columns = columns.Add(x => x.Supplier.Code);

        SupplierProducts = Client.Query(
            Filter<SupplierProduct>.Where(x => x.Product.ID).InList(OrderData.Select(x => x.Product.ID).ToArray()).And(x => x.Supplier.ID).IsNotEqualTo(Guid.Empty),
            columns,
            new SortOrder<SupplierProduct>(x => x.Supplier.Code)).ToList<SupplierProduct>();
        // DistinctBy keeps the first occurrence of each supplier, so with the code sort Suppliers
        // ends up in supplier code order.
        Suppliers = [.. SupplierProducts.Select(x => x.Supplier).DistinctBy(x => x.ID)];
        
        CalculateQuantities(true);
        _loadedData = true;
    }

    /// <summary>
    /// The handler captures the row and supplier indices, so quantities must be created after the
    /// items are in their final order. A change redraws every other action column in that row, such
    /// as the warning image and the cost. This supplier's quantity column is skipped because its
    /// own control raised the change.
    /// </summary>
    private StockForecastOrderingItemQuantity CreateQuantity(int itemIdx, int supplierIdx)
    {
        var quantity = new StockForecastOrderingItemQuantity();
        quantity.Changed += () =>
        {
            if (!_observing)
                return;

            var row = Data.Rows[itemIdx];
            foreach (var column in ActionColumns)
            {
                if (column != QuantityColumns[supplierIdx])
                    UpdateCell(row, column);
            }

            DoChanged();
        };
        return quantity;
    }

    /// <summary>
    /// Optionally rebuilds the items from OrderData according to CombineMode. It then always gives
    /// every item a fresh quantity per supplier and chooses supplier products. Old quantity objects
    /// and edits are always discarded.
    /// </summary>
    private void CalculateQuantities(bool recreateItems)
    {
        // Each row starts with the grid-wide strategy, or the product's own strategy when the grid
        // value has no mapping.
        StockOrderingItem CreateItem(StockForecastOrderData dataItem)
        {
            var item = new StockOrderingItem();
            item.Product.CopyFrom(dataItem.Product);
            item.Style.CopyFrom(dataItem.Style);
            item.Dimensions.CopyFrom(dataItem.Dimensions);
            item.OrderStrategy = CastOrderStrategyToProductOrderStrategy(OrderStrategy, item.Product.OrderStrategy);
            return item;
        }

        SetObserving(false);
        if (recreateItems)
        {
            Items.Clear();
            foreach (var dataItem in OrderData)
            {
                // One row per order data item, carrying that item's required split by job and
                // requisition item.
                if (CombineMode == StockForecastCombineMode.Combined)
                {
                    var item = CreateItem(dataItem);
                    item.RequiredQuantity = dataItem.RequiredQuantity;
                    foreach (var breakup in dataItem.GetRequiredQuantities())
                        item.SetJobRequiredQuantity(breakup.JobID, breakup.JobRequiItemID, breakup.Quantity);
                    Items.Add(item);
                }
                else if (CombineMode == StockForecastCombineMode.SplitJobs)
                {
                    // One row per job within this data item; breakups for the same job are merged.
                    // For example, breakups A:3, A:2 and B:4 give row A with 5 required and row B
                    // with 4. General stock, with an empty job ID, gets its own row.
                    var jobItems = new Dictionary<Guid, StockOrderingItem>();
                    foreach (var breakup in dataItem.GetRequiredQuantities())
                    {
                        if (!jobItems.TryGetValue(breakup.JobID, out var jobItem))
                        {
                            jobItem = CreateItem(dataItem);
                            jobItem.Job.ID = breakup.JobID;
                            Items.Add(jobItem);
                            jobItems.Add(breakup.JobID, jobItem);
                        }

                        jobItem.RequiredQuantity += breakup.Quantity;
                        jobItem.SetJobRequiredQuantity(breakup.JobID, breakup.JobRequiItemID, breakup.Quantity);
                    }

                    // Job details fill Job.JobNumber, which the sort below and the job column use.
                    LoadJobData(jobItems.Keys);

                    foreach (var item in Items)
                    {
                        if (JobDetails.TryGetValue(item.Job.ID, out var job))
                            item.Job.Synchronise(job);
                    }

                    Items.Sort((a, b) =>
                    {
                        var compare = a.Product.Code.CompareTo(b.Product.Code);
                        if (compare == 0)
                            compare = a.Job.JobNumber.CompareTo(b.Job.JobNumber);
                        return compare;
                    });
                }
                else
                {
                    // One row per breakup, so each requisition item of each job becomes its own
                    // row with its own required quantity.
                    foreach (var breakup in dataItem.GetRequiredQuantities())
                    {
                        var item = CreateItem(dataItem);
                        item.RequiredQuantity = breakup.Quantity;
                        item.Job.ID = breakup.JobID;
                        item.JRI.ID = breakup.JobRequiItemID;
                        item.SetJobRequiredQuantity(breakup.JobID, breakup.JobRequiItemID, breakup.Quantity);
                        Items.Add(item);
                    }

                    LoadJobData(Items.Select(x => x.Job.ID));
                    LoadJobRequiData(Items.Select(x => x.JRI.ID));

                    foreach (var item in Items)
                    {
                        if (JobDetails.TryGetValue(item.Job.ID, out var job))
                            item.Job.Synchronise(job);
                        if (JobRequiDetails.TryGetValue(item.JRI.ID, out var requi))
                            item.JRI.Synchronise(requi);
                    }

                    Items.Sort((a, b) =>
                    {
                        var compare = a.Product.Code.CompareTo(b.Product.Code);
                        if (compare == 0)
                            compare = a.Job.JobNumber.CompareTo(b.Job.JobNumber);
                        if (compare == 0)
                            compare = a.JRI.Requisition.Number.CompareTo(b.JRI.Requisition.Number);
                        return compare;
                    });
                }
            }
        }

        // Runs after any sort, so itemIdx matches the row position that CreateQuantity's handler
        // uses.
        foreach (var (itemIdx, item) in Items.WithIndex())
        {
            var quantities = new StockForecastOrderingItemQuantity[Suppliers.Length];
            for (var supplierIdx = 0; supplierIdx < Suppliers.Length; supplierIdx++)
            {
                quantities[supplierIdx] = CreateQuantity(itemIdx, supplierIdx);
            }
            item.SetQuantities(quantities);
        }

        // Each row gets a candidate product per supplier, and only the best of them gets a
        // quantity.
        foreach (var item in Items)
            CalculateSupplierProduct(item);

        SetObserving(true);
        DoChanged();
    }

    /// <summary>
    /// Lazily filters the loaded supplier products for one row and supplier. When the row's unit
    /// has no conversion, dimensions must match exactly; otherwise any size is kept. The style must
    /// match, or the supplier product's non-empty style group must equal the row style's group. In
    /// the split modes, job-specific products only apply to their own job, and products with no job
    /// apply to all rows. In Combined mode the job is not checked.
    /// </summary>
    private IEnumerable<SupplierProduct> AvailableSupplierProducts(StockOrderingItem item, int supplierIdx)
    {
        var supplierProducts = SupplierProducts.Where(
            x => x.Product.ID == item.Product.ID
            && x.Supplier.ID == Suppliers[supplierIdx].ID
        );
        if (string.IsNullOrWhiteSpace(item.Dimensions.Unit.Conversion))
            supplierProducts = supplierProducts.Where(x => x.Dimensions.Equals(item.Dimensions));
        supplierProducts = supplierProducts.Where(x => x.Style.ID == item.Style.ID || (x.StyleGroup.ID != Guid.Empty && x.StyleGroup.ID == item.Style.Group.ID));
        if (CombineMode == StockForecastCombineMode.SplitJobs || CombineMode == StockForecastCombineMode.SplitRequisitionItems)
            supplierProducts = supplierProducts.Where(x => x.Job.ID == item.Job.ID || x.Job.ID == Guid.Empty);

        return supplierProducts;
    }

    /// <summary>
    /// Picks this supplier's best candidate and resets its quantity to nothing ordered, with a zero
    /// breakup for every required key. A supplier therefore only gets an order once
    /// SetSupplierProduct chooses it.
    /// </summary>
    private SupplierProduct? CalculateSupplierProduct(StockOrderingItem item, int supplierIdx)
    {
        var supplierProduct = SelectSupplierProduct(AvailableSupplierProducts(item, supplierIdx), item);

        var qty = item.GetQuantity(supplierIdx);
        qty.SupplierProduct = supplierProduct;
        qty.OrderTotal = 0;
        qty.Breakups.Clear();
        foreach (var key in item.GetJobRequiredQuantities().Keys)
            qty.Breakups[key] = 0;

        return supplierProduct;
    }

    /// <summary>
    /// Gives an order quantity to the supplier of the given product, found by supplier ID; if that
    /// supplier is not in Suppliers, nothing happens. It does not set SupplierProduct, which
    /// CalculateSupplierProduct has already stored. In Breakup mode the breakups are filled before
    /// the total is computed, because GetRequiredQuantity sums those breakups.
    /// </summary>
    private void SetSupplierProduct(StockOrderingItem item, SupplierProduct supplierProduct)
    {
        var supplierIdx = Suppliers.WithIndex().Where(x => x.Value.ID == supplierProduct.Supplier.ID).FirstOrDefault(new KeyValuePair<int, SupplierLink?>(-1, null)).Key;
        if (supplierIdx != -1)
        {
            var qty = item.GetQuantity(supplierIdx);
            if (OrderType == StockForecastOrderingType.Breakup)
            {
                qty.Breakups.Clear();
                foreach (var (key, requiredQuantity) in item.GetJobRequiredQuantities())
                    qty.Breakups[key] = requiredQuantity;
            }
            qty.OrderTotal = GetRequiredQuantity(item, supplierProduct);
        }
    }

    /// <summary>
    /// Picks a candidate per supplier, then uses the same strategy to choose among those
    /// candidates. Only the winning supplier gets a quantity; if no supplier has a candidate, every
    /// total stays zero.
    /// </summary>
    private void CalculateSupplierProduct(StockOrderingItem item)
    {

        var foundSupplierProducts = new List<SupplierProduct>();
        for (var supplierIdx = 0; supplierIdx < Suppliers.Length; supplierIdx++)
        {
            var supplierProduct = CalculateSupplierProduct(item, supplierIdx);
            if (supplierProduct != null)
                foundSupplierProducts.Add(supplierProduct);
        }

        var bestSupplierProduct = SelectSupplierProduct(foundSupplierProducts, item);
        if (bestSupplierProduct != null)
            SetSupplierProduct(item, bestSupplierProduct);
    }

    /// <summary>
    /// Returns how many supplier units cover the required amount: the required total divided by the
    /// first value of converting one unit of the supplier product's dimensions. For example, 10
    /// required with a conversion of 4 gives 2.5. If the supplier is not found, FirstOrDefault's
    /// default gives index 0.
    /// </summary>
    private double CalculateSupplierProductRequiredQuantity(StockOrderingItem item, SupplierProduct supplierProduct, bool useRequiredQuantity)
    {
        var supplierIdx = Suppliers.WithIndex().Where(x => x.Value.ID == supplierProduct.Supplier.ID).FirstOrDefault().Key;
        var qty = item.GetQuantity(supplierIdx);

        // In StockOrder mode the item's required quantity is used. In Breakup mode, selection uses the
        // full required split, while recalculation uses the breakups the user edited.
        var requiredTotal = OrderType == StockForecastOrderingType.StockOrder
            ? item.RequiredQuantity
            : useRequiredQuantity
                ? item.GetJobRequiredQuantities().Sum(x => x.Value)
                : qty.Breakups.Sum(x => x.Value)
            ;

        var supplierQuantity = new StockDimensions();
        supplierQuantity.CopyFrom(supplierProduct.Dimensions);
        var requiredUnits = PRSDimensionUtils.DimensionUtils.ConvertDimensions(supplierQuantity, 1, 0, (f, c) => Client.Query(f, c))!.Item1;
        return requiredTotal / requiredUnits;
    }

    /// <summary>
    /// Chooses one product from the candidates by the row's strategy. MinBy returns null when there
    /// are no candidates.
    /// </summary>
    private SupplierProduct? SelectSupplierProduct(IEnumerable<SupplierProduct> supplierProducts, StockOrderingItem item)
    {
        switch (item.OrderStrategy)
        {
            case Selnoto.Classes.SupplierProductOrderStrategy.Exact:
            // Only candidates with exactly the row's dimensions are considered.
            case Selnoto.Classes.SupplierProductOrderStrategy.RoundUp:
                // We're ordering an exact quantity - so no difference to get the cheapest product
                return supplierProducts
                    .Where(x => x.Dimensions.Equals(item.Dimensions))
                    .MinBy(x => x.CostPrice);

            // Example: 10 required. A product converting to 4 at cost 5 needs 3 units, costing 15;
            // one converting to 6 at cost 7 needs 2 units, costing 14. The second is chosen.
            case Selnoto.Classes.SupplierProductOrderStrategy.LowestOverallPrice:
                // We're trying to get the lowest overall price.
                // So we're looking for the lowest cost price * the minimum quantity possible to order
                return supplierProducts.MinBy(x => x.CostPrice * Math.Ceiling(CalculateSupplierProductRequiredQuantity(item, x, useRequiredQuantity: true)));

            // MinBy keeps the first of equal minima, so the OrderBy makes ties in unit cost go to
            // the product that orders the smaller total amount.
            case Selnoto.Classes.SupplierProductOrderStrategy.LowestUnitPrice:
                // We're trying to get the lowest cost per unit.
                // So we need to find the item that has the minimum cost per unit
                return supplierProducts
                    .OrderBy(x => x.Dimensions.Value * Math.Ceiling(CalculateSupplierProductRequiredQuantity(item, x, useRequiredQuantity: true)))
                    .MinBy(x => x.CostPrice / x.Dimensions.Value);

            // The reverse of the case above: the smallest ordered amount wins, and ties go to the
            // lower unit cost.
            case Selnoto.Classes.SupplierProductOrderStrategy.LowestOverstock:
                // We're trying to minimise the amount of overstock.
                // So we need to find the item that has the minimum quantity above the required.
                return supplierProducts
                    .OrderBy(x => x.CostPrice / x.Dimensions.Value)
                    .MinBy(x => x.Dimensions.Value * Math.Ceiling(CalculateSupplierProductRequiredQuantity(item, x, useRequiredQuantity: true)));
            default:
                return null;
        }
    }

    /// <summary>
    /// Order total for a chosen product, based on the edited breakups in Breakup mode. A manual
    /// product choice (CustomStrategy) is rounded up like LowestOverstock. Exact keeps fractions,
    /// for example 2.5; every other known strategy rounds up to 3; anything else gives 0.
    /// </summary>
    private double GetRequiredQuantity(StockOrderingItem item, SupplierProduct supplierProduct)
    {
        var requiredUnits = CalculateSupplierProductRequiredQuantity(item, supplierProduct, useRequiredQuantity: false);
        return (item.CustomStrategy ? Selnoto.Classes.SupplierProductOrderStrategy.LowestOverstock : item.OrderStrategy) switch
        {
            Selnoto.Classes.SupplierProductOrderStrategy.Exact => requiredUnits,
            Selnoto.Classes.SupplierProductOrderStrategy.RoundUp => Math.Ceiling(requiredUnits),
            Selnoto.Classes.SupplierProductOrderStrategy.LowestOverallPrice
            or Selnoto.Classes.SupplierProductOrderStrategy.LowestUnitPrice
            or Selnoto.Classes.SupplierProductOrderStrategy.LowestOverstock => Math.Ceiling(requiredUnits),
            _ => 0d,
        };
    }

    /// <summary>
    /// _loadedData makes LoadData run once. _loadedColumns keeps the action columns from being
    /// rebuilt on every LoadColumns call until the New Supplier menu clears it.
    /// </summary>
    private bool _loadedData = false;
    private bool _loadedColumns = false;
    /// <summary>
    /// The data columns are rebuilt on every call to follow CombineMode. The action columns are
    /// built once: warning, image, strategy, then three per supplier, then the row menu.
    /// </summary>
    protected override DynamicGridColumns LoadColumns()
    {
        if (!_loadedData)
            LoadData();

        var columns = new DynamicGridColumns<StockOrderingItem>();

        columns.Add(x => x.Product.Code, width: 120, caption: "Product Code", alignment: Alignment.MiddleCenter);
        columns.Add(x => x.Product.Name, width: 0, caption: "Product Name", alignment: Alignment.MiddleLeft);
        // These add one column for SplitJobs and three for SplitRequisitionItems, the same counts
        // Component.Update adds to the frozen columns.
        if (CombineMode == StockForecastCombineMode.SplitJobs || CombineMode == StockForecastCombineMode.SplitRequisitionItems)
        {
            columns.Add(x => x.Job.JobNumber, width: 70);
        }
        if (CombineMode == StockForecastCombineMode.SplitRequisitionItems)
        {
            columns.Add(x => x.JRI.Requisition.Number, width: 50, alignment: Alignment.MiddleCenter);
            columns.Add(x => x.JRI.Requisition.Description, width: 200);
        }
        columns.Add(x => x.Dimensions.UnitSize, width: 80, caption: "Size", alignment: Alignment.MiddleCenter);
        columns.Add(x => x.Style.Code, width: 80, caption: "Style", alignment: Alignment.MiddleCenter);

        columns.Add(x => x.RequiredQuantity, width: 80, caption: "Required", alignment: Alignment.MiddleCenter);

        if (!_loadedColumns)
        {
            ActionColumns.Clear();
            // Add the warning image if the quantity ordered does not meet the required quantity
            ActionColumns.Add(new DynamicImageColumn(Warning_Image) { Position = DynamicActionColumnPosition.Start });
            ActionColumns.Add(new DynamicImagePreviewColumn<StockOrderingItem>(x => x.Product.Image) { Position = DynamicActionColumnPosition.Start });

            // Shows no selection while the row has a manual product choice. Picking a strategy
            // ends the manual choice and reruns product selection for that row only.
            ActionColumns.Add(new DynamicTemplateColumn(row =>
            {
                var item = LoadItem(row);
                var comboBox = new ComboBox
                {
                    ItemsSource = Enum.GetValues<Selnoto.Classes.SupplierProductOrderStrategy>().Select(x => new KeyValuePair<Selnoto.Classes.SupplierProductOrderStrategy, string>(x, x.ToString().Neatify())).ToArray(),
                    DisplayMemberPath = "Value",
                    SelectedValuePath = "Key",
                    SelectedValue = item.CustomStrategy ? null : item.OrderStrategy,
                    Margin = new Thickness(2),
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                comboBox.SelectionChanged += (o, e) =>
                {
                    // A null selection is ignored.
                    if (comboBox.SelectedValue is not Selnoto.Classes.SupplierProductOrderStrategy strategy)
                        return;
                    item.OrderStrategy = strategy;
                    item.CustomStrategy = false;
                    CalculateSupplierProduct(item);
                    InvalidateRow(row);
                };
                return comboBox;
            })
            {
                HeaderText = "Order Strategy.",
                Width = 140
            });



            // Sized to the current supplier count. The old controls belong to the columns being
            // replaced, so the list is cleared.
            SupplierProductColumns = new DynamicActionColumn[Suppliers.Length];
            QuantityColumns = new DynamicActionColumn[Suppliers.Length];
            CostColumns = new DynamicActionColumn[Suppliers.Length];

            QuantityControls.Clear();

            for (var supplierIdx = 0; supplierIdx < Suppliers.Length; supplierIdx++)
            {
                InitialiseSupplierColumn(supplierIdx);
            }

            ActionColumns.Add(new DynamicMenuColumn(BuildMenu));

            _loadedColumns = true;
        }

        return columns;
    }

    /// <summary>
    /// Each supplier's three columns are added in a row, so the U.O.M. and cost columns passed here
    /// enclose its quantity column under the supplier code.
    /// </summary>
    protected override void ConfigureColumnGroups()
    {
        for (var supplierIdx = 0; supplierIdx < Suppliers.Length; supplierIdx++)
        {
            GetColumnGrouping().AddGroup(Suppliers[supplierIdx].Code, SupplierProductColumns[supplierIdx], CostColumns[supplierIdx], null);
        }
    }

    /// <summary>
    /// One icon shared by every grid; it is also returned for the header.
    /// </summary>
    private static ImageSource _warning = Lucide.circle_alert;

    /// <summary>
    /// Flags a row whose total for the current order type is below its required quantity, for
    /// example 9.5 ordered against 10 required.
    /// </summary>
    private ImageSource? Warning_Image(CoreRow? row)
    {
        if (row is null)
            return _warning;
        var item = LoadItem(row);
        var total = item.GetTotalQuantity(OrderType);
        if (total < item.RequiredQuantity)
            return _warning;
        return null;
    }

    /// <summary>
    /// These three build a candidate's label in the U.O.M. box, such as "(No Size) (No Style)" or a
    /// size, " : " and a style code, plus the job number in brackets for a job-specific product.
    /// </summary>
    private string GetUnitSizeDisplay(SupplierProduct product)
    {
        if (product.Dimensions.Unit.ID != Guid.Empty)
        {
            return product.Dimensions.UnitSize ?? "";
        }
        return "(No Size)";
    }

    private string GetStyleDisplay(SupplierProduct product)
    {
        if (product.Style.ID != Guid.Empty)
            return " : " + product.Style.Code;
        if (product.StyleGroup.ID != Guid.Empty)
            return " : " + product.StyleGroup.Code;
        return " (No Style)";
    }

    private string GetJobDisplay(SupplierProduct product)
    {
        if (product.Job.ID != Guid.Empty)
            return " (" + product.Job.JobNumber + ")";
        return "";
    }

    /// <summary>
    /// Builds the U.O.M., quantity and cost columns for one supplier index and appends them in that
    /// order. The quantity and cost columns share a context menu that creates a supplier product
    /// for the first clicked row and this supplier.
    /// </summary>
    private void InitialiseSupplierColumn(int idx)
    {
        Func<CoreRow[], ContextMenu?> BuildContextMenu = rows =>
        {
            var row = rows?.FirstOrDefault();
            if (row == null)
                return null;

            var item = LoadItem(row);

            var ctxMenu = new ContextMenu();
            ctxMenu.AddItem("Create Supplier Product", null, new Tuple<StockOrderingItem, int>(item, idx), CreateSupplierProduct_Click);

            return ctxMenu;
        };

        // The candidate box is ordered by size, style group, style and job. A "(none)" entry with
        // a null key is added only when there are candidates, and the box is disabled when there
        // are none. The selection is bound to the quantity's SupplierProduct.
        SupplierProductColumns[idx] = new DynamicTemplateColumn(row =>
        {
            var item = LoadItem(row);
            var codeBox = new ComboBox
            {
                ItemTemplate = TemplateGenerator.CreateDataTemplate(() =>
                {
                    var textBlock = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Width = 240 };
                    textBlock.Bind<KeyValuePair<SupplierProduct, string>, string>(TextBlock.TextProperty, x => x.Value);
                    return textBlock;
                }),
                Tag = idx
            };
            var supplierProducts = AvailableSupplierProducts(item, idx)
                .OrderBy(x => x.Dimensions.Value)
                .ThenBy(x => x.StyleGroup.Code)
                .ThenBy(x => x.Style.Code)
                .ThenBy(x => x.Job.JobNumber)
                .Select(x => new KeyValuePair<SupplierProduct, string>(x, GetUnitSizeDisplay(x) + GetStyleDisplay(x) + GetJobDisplay(x)));
            if (supplierProducts.Any())
                supplierProducts = supplierProducts.Prepend(new KeyValuePair<SupplierProduct, string>(null, "(none)"));

            codeBox.SelectedValuePath = "Key";
            codeBox.ItemsSource = supplierProducts.ToArray();
            var qty = item.GetQuantity(idx);
            codeBox.Bind(ComboBox.SelectedValueProperty, qty, x => x.SupplierProduct);

            // Picking a product marks the row as a manual choice and recomputes this supplier's
            // total. Picking "(none)" leaves the total as it is, but Results and the cost column
            // ignore quantities without a product.
            codeBox.SelectionChanged += (o, e) =>
            {
                if (o is ComboBox cb && cb.SelectedValue is SupplierProduct supplierProduct)
                {
                    item.CustomStrategy = true;
                    var updatedItem = LoadItem(row);
                    qty.OrderTotal = GetRequiredQuantity(updatedItem, supplierProduct);
                    InvalidateRow(row);
                }
            };

            codeBox.VerticalContentAlignment = VerticalAlignment.Center;
            codeBox.Margin = new Thickness(2);

            if (!supplierProducts.Any())
                codeBox.IsEnabled = false;

            return codeBox;
        })
        {
            HeaderText = "U.O.M.",
            Width = 100,
        };

        // A new control is made each time a cell is created, and each one is registered so that an
        // OrderType change reaches it.
        QuantityColumns[idx] = new DynamicTemplateColumn(row =>
        {
            var item = LoadItem(row);
            var control = new StockForecastOrderingGrid.QuantityControl(this, item, idx, OrderType);
            QuantityControls.Add(control);
            return control;
        })
        {
            HeaderText = "Qty.",
            Width = 80,
            ContextMenu = BuildContextMenu,
        };
        // Cost is the order total times the product's cost price, formatted as currency; a null
        // row returns the header text. The summary adds up the same value over the rows.
        CostColumns[idx] = new DynamicTextColumn((CoreRow? row) =>
        {
            if (row is null) return "Cost";
            var item = LoadItem(row);
            var supplierProduct = item.GetQuantity(idx);
            if (supplierProduct.SupplierProduct is null)
                return "";
            return $"{supplierProduct.OrderTotal * supplierProduct.SupplierProduct.CostPrice:C2}";
        })
        {
            HeaderText = "Cost",
            Width = 80,
            ContextMenu = BuildContextMenu,
            GetSummary = () => new DynamicGridCustomSummary(rows => Cost_Aggregate(idx, rows), "C2")
        };

        ActionColumns.Add(SupplierProductColumns[idx]);
        ActionColumns.Add(QuantityColumns[idx]);
        ActionColumns.Add(CostColumns[idx]);
    }

    /// <summary>
    /// Rows with no product for this supplier count as zero.
    /// </summary>
    private double Cost_Aggregate(int supplierIdx, IEnumerable<CoreRow> rows)
    {
        return rows.Sum(row =>
        {
            var item = LoadItem(row).GetQuantity(supplierIdx);
            if (item.SupplierProduct is null)
                return 0.0;
            return item.OrderTotal * item.SupplierProduct.CostPrice;
        });
    }

    /// <summary>
    /// Locks the supplier and product editors so a new supplier product stays tied to the row's
    /// product and the supplier it was created for.
    /// </summary>
    private void EditSupplierProductGrid(DynamicGrid<SupplierProduct> grid)
    {
        grid.OnCustomiseEditor += (_, _, column, editor) =>
        {
            if (new Column<SupplierProduct>(x => x.Supplier.ID).IsEqualTo(column.ColumnName) ||
                    new Column<SupplierProduct>(x => x.Product.ID).IsEqualTo(column.ColumnName))
                editor.Editable = EditableUtils.Combine(editor.Editable, Editable.ReadOnly);
        };
    }
    /// <summary>
    /// Adds a New Supplier entry whose dialog lists only suppliers not yet in the grid. The new
    /// supplier product starts from the clicked row. Once saved, a new supplier index is added for
    /// every row, a product is chosen for that supplier only, and the columns are rebuilt.
    /// </summary>
    private void BuildMenu(DynamicMenuColumn column, CoreRow row)
    {   
        if (row is null)
            return;

        column.AddItem("New Supplier", null, a =>
        {
            if (a == null)
                return;
            var dialog = new MultiSelectDialog<Supplier>(
                Filter<Supplier>.Where(x => x.ID).NotInList(Suppliers.Select(x => x.ID).ToArray()),
                Columns.None<Supplier>()
                    .Add(x => x.ID)
                    .Add(x => x.Code),
                false);

            if (!dialog.ShowDialog())
                return;

            // Uses the first selected row.
            var supplier = dialog.Data().Rows.First().ToObject<Supplier>();

            var item = LoadItem(a);
            var supplierProduct = new SupplierProduct();
            supplierProduct.Product.CopyFrom(item.Product);
            supplierProduct.Style.CopyFrom(item.Style);
            supplierProduct.Dimensions.CopyFrom(item.Dimensions);
            supplierProduct.Supplier.CopyFrom(supplier);

            if (DynamicGridUtils.EditEntity(supplierProduct, null, false, EditSupplierProductGrid))
            {
                SupplierProducts.Add(supplierProduct);

                var suppliers = new SupplierLink[Suppliers.Length + 1];
                var newSupplierIdx = Suppliers.Length;
                for (var supplierIdx = 0; supplierIdx < Suppliers.Length; supplierIdx++)
                    suppliers[supplierIdx] = Suppliers[supplierIdx];
                suppliers[newSupplierIdx] = supplierProduct.Supplier;

                SetObserving(false);
                // Existing quantity objects are kept, so orders already placed with other
                // suppliers survive. The new index gets a fresh zero quantity.
                foreach (var (itemIdx, stockItem) in Items.WithIndex())
                {
                    var quantities = new StockForecastOrderingItemQuantity[suppliers.Length];
                    for (var supplierIdx = 0; supplierIdx < Suppliers.Length; supplierIdx++)
                        quantities[supplierIdx] = stockItem.GetQuantity(supplierIdx);
                    var quantity = CreateQuantity(itemIdx, suppliers.Length - 1);
                    quantities[newSupplierIdx] = quantity;
                    if (OrderType == StockForecastOrderingType.StockOrder)
                    {
                        quantity.OrderTotal = 0;
                    }
                    else
                    {
                        quantity.OrderTotal = 0;
                        foreach (var breakupKey in stockItem.GetJobRequiredQuantities().Keys)
                            quantity.Breakups[breakupKey] = 0;
                    }
                    stockItem.SetQuantities(quantities);
                }
                // Suppliers is replaced only after every row has a quantity at the new index,
                // because CalculateSupplierProduct reads both. That call leaves the new supplier's
                // total at zero.
                Suppliers = suppliers;
                foreach (var stockItem in Items)
                    CalculateSupplierProduct(stockItem, newSupplierIdx);

                SetObserving(true);
                // Cleared so LoadColumns rebuilds the action columns with the new supplier's three
                // columns.
                _loadedColumns = false;
                Refresh(true, true);
            }
        });
    }

    /// <summary>
    /// After the new product is saved, a supplier with no product yet for this row gets one. It
    /// only receives the order quantity when no other supplier already has a product for the row;
    /// otherwise its total stays zero.
    /// </summary>
    private void CreateSupplierProduct_Click(Tuple<StockOrderingItem, int> tuple)
    {  
        var (item, supplierIdx) = tuple;
        var supplierProduct = new SupplierProduct();
        supplierProduct.Product.CopyFrom(item.Product);
        supplierProduct.Style.CopyFrom(item.Style);
        supplierProduct.Dimensions.CopyFrom(item.Dimensions);
        supplierProduct.Supplier.CopyFrom(Suppliers[supplierIdx]);
        if (DynamicGridUtils.EditEntity(supplierProduct, null, false, EditSupplierProductGrid))
        {
            SupplierProducts.Add(supplierProduct);
            if (item.GetQuantity(supplierIdx).SupplierProduct == null)
            {
                var otherSupplierChosen = item.Quantities.Any(x => x.SupplierProduct != null);
                var bestSupplierProduct = CalculateSupplierProduct(item, supplierIdx);
                if (!otherSupplierChosen && bestSupplierProduct != null)
                    SetSupplierProduct(item, bestSupplierProduct);
            }
            InvalidateGrid();
        }
    }

    /// <summary>
    /// Queries only non-empty, uncached IDs, in a single query.
    /// </summary>
    private void LoadJobData(IEnumerable<Guid> ids)
    {
        var jobIdsToLoad = ids.Where(x => x != Guid.Empty && !JobDetails.ContainsKey(x)).Distinct().ToArray();
        if (jobIdsToLoad.Length > 0)
        {
            var jobDetails = Client.Query(Filter<Job>.Where(x => x.ID).InList(jobIdsToLoad),
                Columns.None<Job>()
                .Add(x => x.ID)
                .Add(x => x.JobNumber)
                .Add(x => x.Name)
            ).ToObjects<Job>();
            foreach (var item in jobDetails)
                JobDetails[item.ID] = item;
        }
    }
    
    private void LoadJobRequiData(IEnumerable<Guid> ids)
    {
        var jobRequiIdsToLoad = ids.Where(x => x != Guid.Empty && !JobRequiDetails.ContainsKey(x)).ToArray();
        if (jobRequiIdsToLoad.Length > 0)
        {
            var jobRequiDetails = Client.Query(Filter<JobRequisitionItem>.Where(x => x.ID).InList(jobRequiIdsToLoad),
                Columns.None<JobRequisitionItem>()
                .Add(x => x.ID)
                .Add(x => x.Requisition.Number)
                .Add(x => x.Requisition.Description)
                ).ToObjects<JobRequisitionItem>();
            foreach (var item in jobRequiDetails)
                JobRequiDetails[item.ID] = item;
        }
    }

    /// <summary>
    /// Applies a style to every selected row; null clears it to an empty link. Style affects which
    /// products are candidates, so the supplier products are chosen again.
    /// </summary>
    public void SetStyle(ProductStyle? style)
    {
        foreach (var row in SelectedRows)
        {
            var item = LoadItem(row);
            if (style is null)
                item.Style.CopyFrom(new ProductStyleLink());
            else
                item.Style.CopyFrom(style);
            CalculateSupplierProduct(item);
            UpdateRow(row, item, true);
        }
    }

    /// <summary>
    /// Sets the frozen columns and colours each supplier's quantity and cost cells by whether a
    /// product is chosen.
    /// </summary>
    private class Component : DynamicGridGridUIComponent<StockOrderingItem>
    {
        private StockForecastOrderingGrid Grid;

        public Component(StockForecastOrderingGrid grid)
        {
            Parent = grid;
            Grid = grid;
            Update();
        }

        public void Update()
        {
            // The extra counts match the job column, or the job and two requisition columns, that
            // LoadColumns adds in each split mode.
            var extraColumns = Grid.CombineMode switch
            {
                StockForecastCombineMode.SplitJobs => 1,
                StockForecastCombineMode.SplitRequisitionItems => 3,
                _ => 0
            };
            DataGrid.FrozenColumnCount = 8 + extraColumns;
        }

        protected override Brush? GetCellBackground(CoreRow row, DynamicColumnBase column)
        {
            var item = Grid.LoadItem(row);
            if (column is DynamicActionColumn actionColumn)
            {
                // A column is in at most one of the two arrays, so one IndexOf returns -1 and Max
                // gives the supplier index, or -1 for any other column.
                var supplierIdx = Math.Max(Array.IndexOf(Grid.QuantityColumns, actionColumn), Array.IndexOf(Grid.CostColumns, actionColumn));
                if (supplierIdx != -1)
                {
                    if (item.GetQuantity(supplierIdx).SupplierProduct != null)
                        return Brushes.WhiteSmoke;
                    return Brushes.Gainsboro;
                }
            }
            return base.GetCellBackground(row, column);
        }
    }

    /// <summary>
    /// Quantity cell for one row and supplier. In StockOrder mode the order total is edited
    /// directly. In Breakup mode a read-only total has a button that edits the split by job.
    /// </summary>
    private class QuantityControl : ContentControl
    {
        private readonly StockOrderingItem Item;
        private readonly int SupplierIndex;
        private readonly StockForecastOrderingGrid Parent;

        public QuantityControl(StockForecastOrderingGrid parent, StockOrderingItem item, int supplierIndex, StockForecastOrderingType mode)
        {
            Parent = parent;
            Item = item;
            SupplierIndex = supplierIndex;
            UpdateControl(mode);
        }

        public void UpdateControl(StockForecastOrderingType mode)
        {
            var supplierProduct = Item.GetQuantity(SupplierIndex).SupplierProduct;
            // With no product chosen the cell is left empty.
            if (supplierProduct is null)
            {
                Content = null;
                return;
            }

            if (mode == StockForecastOrderingType.StockOrder)
            {
                // The editor does not accept values below zero; each change is written straight to
                // OrderTotal.
                var editor = new Syncfusion.Windows.Shared.DoubleTextBox()
                {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Background = new SolidColorBrush(Colors.LightYellow),
                    BorderThickness = new Thickness(0),
                    MinValue = 0,
                    Value = Item.GetQuantity(SupplierIndex).OrderTotal,
                };
                editor.ValueChanged += (o, e) =>
                {
                    Item.GetQuantity(SupplierIndex).OrderTotal = editor.Value ?? 0;
                };
                Content = editor;
            }
            else if (mode == StockForecastOrderingType.Breakup)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

                var editor = new Syncfusion.Windows.Shared.DoubleTextBox()
                {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Background = new SolidColorBrush(Colors.WhiteSmoke),
                    BorderThickness = new Thickness(0),
                    Value = Item.GetQuantity(SupplierIndex).OrderTotal,
                    IsReadOnly = true,
                    Focusable = false,
                };

                Grid.SetColumn(editor, 0);
                grid.Children.Add(editor);

                var button = new Button()
                {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Content = "..",
                    Margin = new Thickness(1),
                    Focusable = false
                };
                Grid.SetColumn(button, 1);
                Grid.SetRow(button, 0);

                // Loads job and requisition details for the breakup keys and builds one dialog row
                // per key with its required and current quantity. A general stock row is always
                // placed first. On OK the quantities are written back and the total is recomputed
                // from them. For example, 3 + 4 + 2 with a unit conversion of 4 under RoundUp
                // gives 2.25, rounded to 3.
                button.Click += (o, e) =>
                {
                    var qty = Item.GetQuantity(SupplierIndex);
                    Parent.LoadJobData(qty.Breakups.Keys.Select(x => x.JobID));
                    Parent.LoadJobRequiData(qty.Breakups.Keys.Select(x => x.RequiID));
                    var jobItems = qty.Breakups
                        .Select(x =>
                        {
                            var jobItem = new StockForecastOrderingJobItem()
                            {
                                JobID = x.Key.JobID,
                                JobRequiID = x.Key.RequiID,
                                RequiredQuantity = Item.GetJobRequiredQuantities().GetValueOrDefault(x.Key),
                                Quantity = x.Value,
                            };
                            if (jobItem.JobID == Guid.Empty)
                                jobItem.Description = "General Stock";
                            else
                            {
                                // If the job is not in the cache, the description is left unset.
                                if (Parent.JobDetails.TryGetValue(jobItem.JobID, out var job))
                                {
                                    if (Parent.JobRequiDetails.TryGetValue(jobItem.JobRequiID, out var requi))
                                        jobItem.Description = $"{job.JobNumber}: Requi #{requi.Requisition.Number} ({requi.Requisition.Description})";
                                    else
                                        jobItem.Description = job.JobNumber + ": " + job.Name;
                                }
                            }
                            return jobItem;
                        })
                        .ToList();
                    var dummyItem = jobItems.FirstOrDefault(x => x.JobID == Guid.Empty && x.JobRequiID == Guid.Empty);
                    if (dummyItem is null)
                    {
                        dummyItem = new StockForecastOrderingJobItem()
                        {
                            Description = "General Stock",
                            JobID = Guid.Empty,
                            JobRequiID = Guid.Empty,
                        };
                        jobItems.Insert(0, dummyItem);
                    }
                    else
                    {
                        jobItems.Remove(dummyItem);
                        jobItems.Insert(0, dummyItem);
                    }

                    var dialog = new StockForecastOrderJobScreen() { Items = jobItems };

                    if (dialog.ShowDialog() == true)
                    {
                        foreach (var update in jobItems)
                        {
                            // Writing by key also adds the general stock breakup if the row did
                            // not have one.
                            qty.Breakups[new StockForecastBreakupKey(update.JobID, update.JobRequiID)] = update.Quantity;
                        }
                        qty.DoChanged();

                        var newTotal = Parent.GetRequiredQuantity(Item, supplierProduct);
                        editor.Value = newTotal;
                        qty.OrderTotal = newTotal;
                    }
                };

                grid.Children.Add(button);

                Content = grid;
            }
        }
    }
}
