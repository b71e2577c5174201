/*
 * Shows, for one job requisition item, where stock of its product and matching dimensions sits:
 * free stock and the item's own job, other jobs' unallocated stock, stock already allocated to
 * requisition items, and purchase order items not yet received. Setting Item rebuilds
 * TargetDimensions, then CalculateHoldings queries movements and order items, groups them by job
 * and style, computes RequiredUnits and refills four observable collections bound to list views.
 * Take_Click sends a clicked group to a selection dialog. When the dialog succeeds or releases
 * stock, holdings are recalculated and OnHoldingsReviewRefresh is raised. Each tab's visibility
 * follows its collection's count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PRSDimensionUtils;

namespace PrivaTor;

public partial class ReservationManagementHoldingsGrid : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// The setter also updates DefaultOrNoStyleText; a null value or blank code shows "No Style".
    /// DistributeItems treats stock in this style's ID the same as unstyled stock.
    /// </summary>
    public ProductStyleLink CompanyDefaultStyle
    {
        get => companyDefaultStyle;
        set
        {
            companyDefaultStyle = value;
            DefaultOrNoStyleText.Text = string.IsNullOrWhiteSpace(companyDefaultStyle?.Code)
                ? "No Style"
                : companyDefaultStyle.Code + " / None";
        }
    }

    /// <summary>
    /// Non-zero magnitudes below one show as "&lt;1" rather than rounding to "0". Examples: 0.4 and
    /// -0.4 give "&lt;1", 0 gives "0", and 1234.6 gives "1,235" under a culture that groups with
    /// commas.
    /// </summary>
    public static readonly IValueConverter QuantityConverter = new FuncConverter<double, string>(
        x => x != 0 && Math.Abs(x) < 1 ? "<1" : x.ToString("N0")
    );

    /// <summary>
    /// Wraps a queried movement with its units and cost converted so they can be summed against the
    /// target's size.
    /// </summary>
    private class StockMovementModel
    {
        public StockMovement Movement { get; set; }
        public StockDimensions ConvertedDimensions { get; private set; }
        public double ConvertedUnits { get; private set; }
        public double ConvertedCost { get; private set; }

        public StockMovementModel(StockMovement movement, StockDimensions targetDimensions)
        {
            Movement = movement;
            // The conversion works on a copy, so the movement's own Dimensions stay as queried;
            // LaunchStockSelectionPage later uses them as a grouping key.
            ConvertedDimensions = Dimensions.Copy(Movement.Dimensions);
            (ConvertedUnits, ConvertedCost) = DimensionUtils.ConvertDimensions(ConvertedDimensions, movement.Units, movement.Cost, Client<ProductDimensionUnit>.Provider);
            // Scaling by the converted movement's dimension value over the converted target's
            // expresses the movement's units as target-sized units. Example: 4 units of value 3
            // against a target of value 2 becomes 6. A target value of zero would divide by zero.
            ConvertedUnits *= ConvertedDimensions.Value / targetDimensions.Value;
        }
    }

    private StockDimensions _targetDimensions;
    private JobRequisitionItem item;

    /// <summary>
    /// Raised after holdings are recalculated, either when a selection dialog closes successfully
    /// or when stock is released from one.
    /// </summary>
    public event HoldingsReviewRefresh OnHoldingsReviewRefresh;

    ProductStyleLink companyDefaultStyle = new ProductStyleLink();

    /// <summary>
    /// Green holds free stock and the item's own job, yellow holds other jobs' unallocated stock,
    /// and red holds stock tied to a requisition item.
    /// </summary>
    readonly ObservableCollection<ReservationManagementHoldingsModel<StockMovementModel>> greenList = new();
    readonly ObservableCollection<ReservationManagementHoldingsModel<StockMovementModel>> yellowList = new();
    readonly ObservableCollection<ReservationManagementHoldingsModel<StockMovementModel>> redList = new();

    /// <summary>
    /// Unreceived purchase order items, with one group per job.
    /// </summary>
    readonly ObservableCollection<ReservationManagementHoldingsModel<PurchaseOrderItem>> purchasedList = new();

    public StockDimensions TargetDimensions
    {
        get => _targetDimensions;
        set
        {
            _targetDimensions = value;
            OnPropertyChanged();
        }
    }

    public JobRequisitionItem Item
    {
        get => item;
        set
        {
            // Compares by ID, so assigning another instance of the same requisition item, or null
            // over null, skips the requery.
            if (item?.ID != value?.ID)
            {
                item = value;
                // The copy is converted with quantity 1 and cost 0, and the result is discarded.
                // The call is made only for its effect on TargetDimensions, whose Value is then
                // the size of one target unit; CalculateHoldings and StockMovementModel divide by
                // it.
                TargetDimensions = Dimensions.Copy(item?.Dimensions);
                if (TargetDimensions != null)
                    DimensionUtils.ConvertDimensions(TargetDimensions, 1, 0, Client<ProductDimensionUnit>.Provider);
                // CalculateHoldings must run after TargetDimensions is assigned, because it
                // returns early while TargetDimensions is null.
                CalculateHoldings();
                SetStyle();
                SetProductName();
            }
        }
    }

    #region Product and Style

    private void SetProductName() => 
        productLbl.Text = Item != null
            ? $"{Item.Product.Name} ({Item.Product.Code})"
            : "No Product Selected";

    private void SetStyle()
    {
        // Matches only when Item and its Style are non-null; a style with an empty ID counts as no
        // style.
        if (Item is { Style.ID: var styleID } && styleID != Guid.Empty)
            styleLbl.Text = $"{Item.Style.Description} ({Item.Style.Code})";
        else styleLbl.Text = "No Style Selected";
    }

    #endregion

    private double _requiredUnits;

    /// <summary>
    /// Negative values are clamped to zero, so an over-covered item shows 0. Example: Qty 10 with 8
    /// moved and 5 on order gives -3, which is stored as 0. Only CalculateHoldings sets this.
    /// </summary>
    public double RequiredUnits
    {
        get => _requiredUnits;
        private set
        {
            _requiredUnits = Math.Max(value, 0);
            OnPropertyChanged();
        }
    }

    public ReservationManagementHoldingsGrid()
    {
        InitializeComponent();

        // Each tab collapses whenever its list empties, so clearing the lists hides all four tabs
        // until they are refilled.
        greenList.CollectionChanged += (s, e) => availableTab.Visibility =
            greenList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        yellowList.CollectionChanged += (s, e) => reservedTab.Visibility =
            yellowList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        redList.CollectionChanged += (s, e) => requisitionedTab.Visibility =
            redList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        purchasedList.CollectionChanged += (s, e) => purchasedTab.Visibility =
            purchasedList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Items arrive keyed by style ID. Each style's list goes into one of three buckets on the
    /// model, and each bucket's units are totalled with the given selector. The no-style test runs
    /// first, so if the selected style is empty or is the company default, its stock lands in the
    /// no-style bucket. A null dictionary leaves the model's totals untouched.
    /// </summary>
    private void DistributeItems<T>(Dictionary<Guid, List<T>> items, Guid selectedStyleID, ReservationManagementHoldingsModel<T> model, Func<T, double> units)
    {
        if (items == null)
            return;

        foreach (var (itemStyleID, mvts) in items)
        {
            if (itemStyleID == Guid.Empty || itemStyleID == CompanyDefaultStyle.ID)
                model.StockOfNoStyle.AddRange(mvts);
            else if (itemStyleID == selectedStyleID)
                model.StockOfCurrentStyle.AddRange(mvts);
            else
                model.StockOfOtherStyles.AddRange(mvts);
        }

        model.UnitsOfCurrentStyle = model.StockOfCurrentStyle.Sum(units);
        model.UnitsOfNoStyle = model.StockOfNoStyle.Sum(units);
        model.UnitsOfOtherStyles = model.StockOfOtherStyles.Sum(units);
    }

    private void CalculateHoldings()
    {
        // With no item or no target, the lists are emptied and rebound so the views show nothing.
        // RequiredUnits keeps its previous value.
        if (item == null || TargetDimensions == null)
        {
            greenList.Clear();
            yellowList.Clear();
            redList.Clear();
            purchasedList.Clear();

            listViewGreen.ItemsSource = greenList;
            listViewYellow.ItemsSource = yellowList;
            listViewRed.ItemsSource = redList;
            listViewPurchased.ItemsSource = purchasedList;
            return;
        }
        
        // With a unit conversion, stock is matched on unit ID alone because quantities are
        // converted later. Without one, the dimensions must be equal.
        var hasConversion = DimensionUtils.HasConversion(TargetDimensions, Client<ProductDimensionUnit>.Provider);
        
        var queryDimensionFilter = hasConversion ? 
            Filter<StockEntity>.Where(x => x.Dimensions.Unit.ID).IsEqualTo(TargetDimensions.Unit.ID) : 
            Dimensions.DimensionEquals<StockEntity, StockDimensions>(Filter<StockEntity>.Where(x => x.Dimensions), TargetDimensions);
        // One round trip fetches two result sets. The first is the movements already made against
        // this requisition item, excluding deallocations. The second is the allocations on
        // purchase order items whose ReceivedDate is still DateTime.MinValue, meaning not yet
        // received.
        var rangeResults = Client.QueryMultiple(
            new KeyedQueryDef<StockMovement>(Filter<StockMovement>.Where(x => x.JobRequisitionItem.ID).IsEqualTo(item.ID).And(x => x.Type).IsNotEqualTo(StockMovementType.Deallocation),
                hasConversion ? Columns.None<StockMovement>().Add(x => x.Qty) : Columns.None<StockMovement>().Add(x => x.Units)),
            new KeyedQueryDef<PurchaseOrderItemAllocation>(Filter<PurchaseOrderItemAllocation>.Where(x => x.JobRequisitionItem.ID).IsEqualTo(item.ID).And(x => x.Item.ReceivedDate).IsEqualTo(DateTime.MinValue), Columns.None<PurchaseOrderItemAllocation>().Add(x => x.Quantity))
        );
        
        if (hasConversion)
        {
            var (convertedQty, _) = DimensionUtils.ConvertDimensions(Dimensions.Copy(item.Dimensions), item.Qty, 0, Client<ProductDimensionUnit>.Provider);
            // Rounding to 10 decimals drops floating-point residue before dividing into
            // target-sized units. Example: a converted quantity of 12, minus movements of 4 and
            // allocations of 2, leaves 6; with a target Value of 2 that gives 3.
            RequiredUnits = Math.Round(
                convertedQty -
                rangeResults.GetObjects<StockMovement>().Sum(x => x.Qty) -
                rangeResults.GetObjects<PurchaseOrderItemAllocation>().Sum(x => x.Quantity),
                10
            ) / TargetDimensions.Value;
        }
        else
        {
            // Without a conversion, the item's Qty is compared directly with movement Units and
            // allocation quantities.
            RequiredUnits = Math.Round(
                item.Qty -
                rangeResults.GetObjects<StockMovement>().Sum(x => x.Units) -
                rangeResults.GetObjects<PurchaseOrderItemAllocation>().Sum(x => x.Quantity),
                10
            );
        }


        // Fetches every located movement of the product that passes the dimension filter. The job,
        // style and requisition-item columns drive the grouping below, and cost and dimensions
        // feed StockMovementModel.
        var movements = Client.Query<StockMovement>(
            Filter<StockMovement>.Where(x => x.Product.ID).IsEqualTo(item.Product.ID)
                 .And(queryDimensionFilter.Cast<StockMovement>()).And(x => x.Location.ID).IsNotEqualTo(Guid.Empty),
            Columns.None<StockMovement>().Add(
                x => x.ID,
                x => x.Style.ID,
                x => x.Style.Description,
                x => x.Style.Code,
                x => x.Units,
                x => x.Location.ID,
                x => x.Location.Code,
                x => x.Location.Description,
                x => x.Location.Area.Code,
                x => x.Job.ID,
                x => x.JobRequisitionItem.ID,
                x => x.Cost
            ).AddDimensionsColumns(x => x.Dimensions)
        ).ToObjects<StockMovement>();


        // Keyed first by job ID together with whether the movement belongs to a requisition item,
        // then by style ID. A Guid.Empty job is treated as free stock.
        var movementTree = new Dictionary<(Guid, bool), Dictionary<Guid, List<StockMovementModel>>>();

        foreach (var movement in movements)
        {
            movementTree
                .GetValueOrAdd((movement.Job.ID, movement.JobRequisitionItem.ID != Guid.Empty))
                .GetValueOrAdd(movement.Style.ID)
                .Add(new(movement, TargetDimensions));
        }


        // Purchase order lines for the product that have not been received; Unallocated is the
        // quantity still free to assign.
        var orderItems = Client.Query<PurchaseOrderItem>(
            Filter<PurchaseOrderItem>.Where(x => x.Product.ID).IsEqualTo(item.Product.ID)
                 .And(queryDimensionFilter.Cast<PurchaseOrderItem>()).And(x => x.ReceivedDate).IsEqualTo(DateTime.MinValue),
            Columns.None<PurchaseOrderItem>().Add(x => x.ID).AddDimensionsColumns(x => x.Dimensions)
                                              .Add(x => x.Dimensions.Unit.Conversion).Add(x => x.Style.ID)
                                              .Add(x => x.Style.Description).Add(x => x.Style.Code)
                                              .Add(x => x.Unallocated).Add(x => x.PurchaseOrder.ID)
                                              .Add(x => x.PurchaseOrder.PONumber).Add(x => x.Job.ID)
        ).ToObjects<PurchaseOrderItem>();

        var orderItemsTree = new Dictionary<Guid, Dictionary<Guid, List<PurchaseOrderItem>>>();
        var orderItemQuantities = new Dictionary<Guid, double>();

        foreach (var orderItem in orderItems)
        {
            // if product has unit conversion, convert qty
            if (!item.Dimensions.Unit.Conversion.IsNullOrWhiteSpace())
            {
                var (convertedQty, convertedCost) = DimensionUtils.ConvertDimensions(orderItem.Dimensions, orderItem.Unallocated, orderItem.Cost, Client<ProductDimensionUnit>.Provider);
                orderItemQuantities[orderItem.ID] = convertedQty / TargetDimensions.Value;
                orderItem.Unallocated = convertedQty / TargetDimensions.Value;
            }
            else
            {
                orderItemQuantities[orderItem.ID] = orderItem.Unallocated;
            }

            orderItemsTree
                .GetValueOrAdd(orderItem.Job.ID)
                .GetValueOrAdd(orderItem.Style.ID).Add(orderItem);
        }

        // Loads, in one query, the jobs named by both trees, so groups can show a job number and
        // name. IDs with no job found, such as Guid.Empty, give empty strings.
        var jobs = Client.Query<Job>(
            Filter<Job>.Where(x => x.ID).InList(movementTree.Keys.ToArray(x => x.Item1).Concatenate(orderItemsTree.Keys.ToArray())),
            Columns.None<Job>().Add(x => x.ID).Add(x => x.JobNumber).Add(x => x.Name)
        ).ToObjects<Job>().ToDictionary(x => x.ID, x => x);

        // These entries make sure green groups exist for the item's own job and for free stock
        // even without movements. If the item has no job, the two keys coincide and only the free
        // stock group appears.
        if (!movementTree.ContainsKey((item.Job.ID, false)))
            movementTree.Add((item.Job.ID, false), new());

        if (!movementTree.ContainsKey((Guid.Empty, false)))
            movementTree.Add((Guid.Empty, false), new());

        // The lists are cleared only after every query has run, so a query that throws leaves the
        // previous contents on screen.
        greenList.Clear();
        yellowList.Clear();
        redList.Clear();
        purchasedList.Clear();

        foreach (var ((holdingsID, isAlreadyAllocated), holdingsMvts) in movementTree)
        {
            var holdingsJob = jobs.GetValueOrDefault(holdingsID);

            // Allocation is tested first, so allocated stock goes to red even when its job is
            // empty or is the item's own. Red and yellow skip empty models, while the two green
            // groups are always added.
            if (isAlreadyAllocated)
            {
                var holdingsModel = new ReservationManagementHoldingsModel<StockMovementModel>(
                    holdingsID, holdingsJob?.JobNumber ?? "", holdingsJob?.Name ?? ""
                ) { AlreadyAllocated = true };

                DistributeItems(holdingsMvts, item.Style.ID, holdingsModel, x => x.ConvertedUnits);

                if (!holdingsModel.Empty)
                    redList.Add(holdingsModel);
            }
            else if (holdingsID == Guid.Empty)
            {
                var holdingsModel = new ReservationManagementHoldingsModel<StockMovementModel>(
                    Guid.Empty, "Free Stock", "Free Stock"
                );

                DistributeItems(holdingsMvts, item.Style.ID, holdingsModel, x => x.ConvertedUnits);

                greenList.Add(holdingsModel);
            }
            else if (holdingsID == item.Job.ID)
            {
                var holdingsModel = new ReservationManagementHoldingsModel<StockMovementModel>(
                    item.Job.ID, item.Job.JobNumber, item.Job.Name
                );

                DistributeItems(holdingsMvts, item.Style.ID, holdingsModel, x => x.ConvertedUnits);

                greenList.Add(holdingsModel);
            }
            else
            {
                var holdingsModel = new ReservationManagementHoldingsModel<StockMovementModel>(
                    holdingsID, holdingsJob?.JobNumber ?? "", holdingsJob?.Name ?? ""
                );

                DistributeItems(holdingsMvts, item.Style.ID, holdingsModel, x => x.ConvertedUnits);

                if (!holdingsModel.Empty)
                    yellowList.Add(holdingsModel);
            }
        }

        // Purchase order groups follow the same job split, with Guid.Empty shown as free stock.
        // Their units come from orderItemQuantities, not from the items themselves.
        foreach (var (holdingsID, holdingsOrderItems) in orderItemsTree)
        {
            var holdingsJob = jobs.GetValueOrDefault(holdingsID);

            var holdingsModel = holdingsID == Guid.Empty
                ? new ReservationManagementHoldingsModel<PurchaseOrderItem>(
                    Guid.Empty, "Free Stock", "Free Stock")
                : new ReservationManagementHoldingsModel<PurchaseOrderItem>(
                    holdingsID, holdingsJob?.JobNumber ?? "", holdingsJob?.Name ?? "");

            DistributeItems(
                holdingsOrderItems, item.Style.ID, holdingsModel,
                x => orderItemQuantities.GetValueOrDefault(x.ID)
            );

            if (!holdingsModel.Empty)
                purchasedList.Add(holdingsModel);
        }

        // A list holding exactly one group gets a default-constructed model appended. Lists with
        // none, or with two or more, are left alone.
        if (greenList.Count == 1)
            greenList.Add(new());

        if (redList.Count == 1)
            redList.Add(new());

        if (yellowList.Count == 1)
            yellowList.Add(new());

        if (purchasedList.Count == 1)
            purchasedList.Add(new());

        listViewGreen.ItemsSource = greenList;
        listViewYellow.ItemsSource = yellowList;
        listViewRed.ItemsSource = redList;
        listViewPurchased.ItemsSource = purchasedList;
    }

    private void Take_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is a holdings group and its Tag is one of that group's bucket
        // lists.
        if (sender is not FrameworkElement { DataContext: ReservationManagementHoldingsModel model } element)
            return;

        var data = element.Tag;

        // Tag is compared by reference with the group's bucket lists. Clicking a bucket whose
        // total is within 0.00001 of zero does nothing.
        if (data == model.BaseStockOfCurrentStyle && model.UnitsOfCurrentStyle.IsEffectivelyEqual(0, 0.00001f)
            || data == model.BaseStockOfNoStyle && model.UnitsOfNoStyle.IsEffectivelyEqual(0, 0.00001f)
            || data == model.BaseStockOfOtherStyles && model.UnitsOfOtherStyles.IsEffectivelyEqual(0, 0.00001f))
            return;
        
        {
            // The group's generic type picks the dialog. A Tag that is not a list of the matching
            // element type falls through with no action.
            switch (model)
            {
                case ReservationManagementHoldingsModel<StockMovementModel> reservedModel
                    when data as List<StockMovementModel> is { } transfers:
                    LaunchStockSelectionPage(reservedModel, transfers);
                    return;
                case ReservationManagementHoldingsModel<PurchaseOrderItem> purchasedModel
                    when data as List<PurchaseOrderItem> is { } orders:
                    LaunchPurchaseOrderSelectionPage(purchasedModel, orders);
                    return;
            }    
        }
    }

    private void LaunchPurchaseOrderSelectionPage(
        ReservationManagementHoldingsModel<PurchaseOrderItem> model,
        List<PurchaseOrderItem> mvts)
    {
        if (Item == null)
            return;

        // Lines whose unallocated quantity is effectively zero are left out; these figures were
        // already converted to target units in CalculateHoldings where a conversion applies.
        var orderItems = mvts.Where(x => !x.Unallocated.IsEffectivelyEqual(0, 0.00001f));

        
        var page = new PurchaseOrderItemSelectionPage(
            orderItems,
            Item,
            new() { ID = model.JobID, Name = model.JobName, JobNumber = model.JobNumber },
            RequiredUnits
        );

        // Only a successful close recalculates and notifies listeners.
        if (page.ShowDialog() is true)
        {
            CalculateHoldings();
            OnHoldingsReviewRefresh?.Invoke();
        }
    }

    private void LaunchStockSelectionPage(
        ReservationManagementHoldingsModel<StockMovementModel> model,
        List<StockMovementModel> mvts)
    {
        if (Item == null || TargetDimensions == null)
            return;

        // Merges movements into one StockHolding per combination of location, style, requisition
        // item and dimensions; the key's requisition-item ID is passed on to the dialog.
        var holdings =
            new Dictionary<(Guid, Guid, Guid, StockDimensions), StockHolding>();

        foreach (var mvt in mvts)
        {
            var movement = mvt.Movement;
            if (!holdings.TryGetValue(
                    (movement.Location.ID, movement.Style.ID, movement.JobRequisitionItem.ID, movement.Dimensions),
                    out var holding))
            {
                holding = new StockHolding();
                holding.Location.CopyFrom(movement.Location);
                holding.Style.CopyFrom(movement.Style);
                holding.Dimensions.CopyFrom(movement.Dimensions, false);
                holding.Product.ID = Item.Product.ID;
                holding.Job.ID = movement.Job.ID;

                holdings.Add(
                    (movement.Location.ID, movement.Style.ID, movement.JobRequisitionItem.ID, movement.Dimensions),
                    holding);
            }

            // An allocated group counts units only from requisition-item movements, and other
            // groups count only unallocated ones. Value accumulates every movement in the holding
            // either way. Units here are the raw movement units, not converted ones.
            if (movement.JobRequisitionItem.ID != Guid.Empty && model.AlreadyAllocated)
                holding.Units += movement.Units;

            if (movement.JobRequisitionItem.ID == Guid.Empty && !model.AlreadyAllocated)
                holding.Units += movement.Units;

            holding.Value += movement.Units * movement.Cost;

            // The average is recomputed after each movement and kept unchanged while units are
            // zero. Example: 3 units at 10 plus 2 at 13 give Value 56, Units 5 and AverageValue
            // 11.2.
            if (!holding.Units.IsEffectivelyEqual(0, 0.00001f))
                holding.AverageValue = holding.Value / holding.Units;
        }

        // Holdings whose units are effectively zero are dropped before the dialog sees them.
        var holds = holdings.Where(x => !x.Value.Units.IsEffectivelyEqual(0, 0.00001f))
            .Select(x => new StockSelectionPage.Holding(x.Value, x.Key.Item3));

        var page = new StockSelectionPage(
            holds,
            Item,
            new() { ID = model.JobID, Name = model.JobName, JobNumber = model.JobNumber },
            TargetDimensions,
            RequiredUnits,
            model.AlreadyAllocated
        );

        // Stock released from the dialog refreshes the grid immediately, even while the dialog is
        // still open. A successful close refreshes it again.
        page.StockReleased += () =>
        {
            CalculateHoldings();
            OnHoldingsReviewRefresh?.Invoke();
        };

        if (page.ShowDialog() is true)
        {
            CalculateHoldings();
            OnHoldingsReviewRefresh?.Invoke();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this with no
    /// argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
