/*
 * A WPF dialog where the user chooses how stock forecast data is ordered (type, strategy, combine
 * mode), and which turns the grid's ordering results into saved purchase orders. The constructor
 * loads saved settings, fills three combo boxes with enum choices bound to properties that forward
 * to the grid, then gives the grid its data and refreshes it. The type and strategy handlers write
 * the choice back to global configuration, and grid change events decide whether OK can be
 * pressed. CreateOrders makes one order per supplier and saves in a set order: orders, then their
 * items, then allocations, since each step needs the IDs from the step before.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PropertyChanged;

namespace PrivaTor
{
    /// <summary>
    /// Settings kept in global configuration between uses of the screen. Strategy defaults to
    /// LowestOverallPrice and OrderingType to the enum's default value.
    /// </summary>
    public class StockForecastOrderScreenSettings : IGlobalConfigurationSettings
    {
        public StockForecastOrderingType OrderingType { get; set; }
        public StockForecastOrderingStrategy OrderingStrategy { get; set; } = StockForecastOrderingStrategy.LowestOverallPrice;
    }
    
    public partial class StockForecastOrderScreen : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// Loaded once in the constructor. Each selection handler changes one field on this same
        /// instance and saves the whole object, so saving one choice also keeps the other.
        /// </summary>
        private StockForecastOrderScreenSettings settings;
        
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is the same.
        /// </summary>
        private bool _canSave = false;
        [AlsoNotifyFor(nameof(CanSave))]
        public bool CanSave
        {
            get => _canSave;
            set
            {
                _canSave = value;
                OnPropertyChanged(nameof(CanSave));
            }
        }
        
        /// <summary>
        /// OrderType, Strategy and CombineMode hold no state of their own. They read and write the
        /// grid, so a combo box bound to them drives the grid directly.
        /// </summary>
        public StockForecastOrderingType OrderType
        {
            get => Grid.OrderType;
            set => Grid.OrderType = value;
        }

        public StockForecastOrderingStrategy Strategy
        {
            get => Grid.OrderStrategy;
            set => Grid.OrderStrategy = value;
        }

        public StockForecastCombineMode CombineMode
        {
            get => Grid.CombineMode;
            set => Grid.CombineMode = value;
        }

        public IEnumerable<StockForecastOrderingResult> Results => Grid.Results;
        
        public StockForecastOrderScreen(List<StockForecastOrderData> items, bool allowstockOrder = true)
        {
            settings = new GlobalConfiguration<StockForecastOrderScreenSettings>().Load();
            InitializeComponent();
            // When stock ordering is not allowed, the type is forced to Breakup and its box and
            // label are hidden. The saved type is then neither applied nor changed.
            if (allowstockOrder)
            {
                OrderType = settings.OrderingType;
                // Each choice is a Key/Value pair. SelectedValuePath "Key" makes SelectedValue the
                // enum itself, which the handlers cast back. DisplayMemberPath "Value" shows the
                // neatified name.
                OrderTypeBox.ItemsSource =
                    Enum.GetValues<StockForecastOrderingType>().Select(x => new KeyValuePair<StockForecastOrderingType, string>(x, x.ToString().Neatify()));
                OrderTypeBox.SelectedValuePath = "Key";
                OrderTypeBox.DisplayMemberPath = "Value";
                OrderTypeBox.VerticalContentAlignment = VerticalAlignment.Center;
                WPFUtils.Bind(OrderTypeBox, Selector.SelectedValueProperty, this, x => x.OrderType);
            }
            else
            {
                OrderType = StockForecastOrderingType.Breakup;
                OrderTypeBox.Visibility = Visibility.Collapsed;
                OrderTypeLabel.Visibility = Visibility.Collapsed;
            }
            Strategy = settings.OrderingStrategy;
            OrderStrategyBox.ItemsSource =
                Enum.GetValues<StockForecastOrderingStrategy>().Select(x => new KeyValuePair<StockForecastOrderingStrategy, string>(x, x.ToString().Neatify()));
            OrderStrategyBox.SelectedValuePath = "Key";
            OrderStrategyBox.DisplayMemberPath = "Value";
            OrderStrategyBox.VerticalContentAlignment = VerticalAlignment.Center;
            WPFUtils.Bind(OrderStrategyBox, Selector.SelectedValueProperty, this, x => x.Strategy);      
            // Combine mode is not read from or written to the saved settings. It starts from
            // whatever value the grid holds.
            CombineModeBox.ItemsSource =
                Enum.GetValues<StockForecastCombineMode>().Select(x => new KeyValuePair<StockForecastCombineMode, string>(x, x.ToString().Neatify()));
            CombineModeBox.SelectedValuePath = "Key";
            CombineModeBox.DisplayMemberPath = "Value";
            CombineModeBox.VerticalContentAlignment = VerticalAlignment.Center;
            
            WPFUtils.Bind(CombineModeBox, Selector.SelectedValueProperty, this, x => x.CombineMode);
            
            // The selection handlers skip saving while Grid.OrderData is null. This keeps
            // selection events raised while the boxes are set up from writing back to the
            // settings.
            Grid.OrderData = items;
            Grid.Refresh();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult tells the code that called ShowDialog whether to go on (OK) or stop
            // (Cancel).
            this.DialogResult = false;
            this.Close();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void Grid_OnChanged(object? sender, EventArgs e)
        {
            // A total of 0 leaves CanSave false. Any positive total makes it true.
            CanSave = Grid.TotalQuantity > 0;
        }

        private void OrderTypeBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (Grid.OrderData == null) return;
            settings.OrderingType = (StockForecastOrderingType)OrderTypeBox.SelectedValue;
            new GlobalConfiguration<StockForecastOrderScreenSettings>().Save(settings);
        }

        private void OrderStrategyBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (Grid.OrderData == null) return;
            settings.OrderingStrategy = (StockForecastOrderingStrategy)OrderStrategyBox.SelectedValue;
            new GlobalConfiguration<StockForecastOrderScreenSettings>().Save(settings);
        }

        public void CreateOrders(string screenName)
        {
            var orders = new List<(PurchaseOrder, Dictionary<StockForecastOrderingResult, PurchaseOrderItem>)>();

            // All order creation runs inside the modal progress callback. The orders list is
            // captured, so the summary message below can read it after the callback returns.
            Progress.ShowModal("Creating Orders", progress =>
            {
                var ii = 1;
                // Grouping by supplier ID gives one purchase order per supplier. All of that
                // supplier's results become items on the same order.
                foreach (var supplierGroup in Results.GroupBy(x => x.Supplier.ID))
                {
                    progress.Report($"Creating Orders ({ii++}/{Results.ToArray().Length})");
                    var order = new PurchaseOrder();
                    order.Description = $"Purchase Order created from {screenName} Screen";
                    order.RaisedBy.ID = App.EmployeeID;
                    LookupFactory.DoLookup<PurchaseOrder, Supplier, SupplierLink>(order, x => x.Supplier, supplierGroup.Key);
                    var items = new Dictionary<StockForecastOrderingResult, PurchaseOrderItem>();

                    var supplierOrders = supplierGroup.ToArray();
                    foreach (var supplierOrder in supplierOrders)
                    {
                        // Only the IDs are set at first. The batched lookups below then fill in
                        // the linked job, product, style and tax code details for every item at
                        // once.
                        var item = new PurchaseOrderItem();
                        item.Product.ID = supplierOrder.Item.Product.ID;
                        item.Style.ID = supplierOrder.Item.Style.ID;
                        item.Job.ID = supplierOrder.SupplierProduct.Job.ID;

                        items[supplierOrder] = item;
                    }
                    
                    // Each tuple pairs an item with the ID to look up. This lets DoLookups run one
                    // batched lookup per linked type instead of one per item.
                    var jobs = items.Values.ToArray(x => new Tuple<PurchaseOrderItem, Guid>(x, x.Job.ID));
                    var products = items.Values.ToArray(x => new Tuple<PurchaseOrderItem, Guid>(x, x.Product.ID));
                    var styles = items.Values.ToArray(x => new Tuple<PurchaseOrderItem, Guid>(x, x.Style.ID));
                    var taxCodes = items.Values.ToArray(x => new Tuple<PurchaseOrderItem, Guid>(x, x.TaxCode.ID));
                    LookupFactory.DoLookups<PurchaseOrderItem, Job, JobLink>(jobs, x => x.Job);
                    LookupFactory.DoLookups<PurchaseOrderItem, Product, ProductLink>(products, x => x.Product);
                    LookupFactory.DoLookups<PurchaseOrderItem, ProductStyle, ProductStyleLink>(styles, x => x.Style);
                    LookupFactory.DoLookups<PurchaseOrderItem, TaxCode, TaxCodeLink>(taxCodes, x => x.TaxCode);

                    // This second pass runs after the lookups and copies dimensions, quantity and
                    // both costs from the supplier product onto each item.
                    foreach (var supplierOrder in supplierOrders)
                    {
                        var item = items[supplierOrder];
                        item.Dimensions.CopyFrom(supplierOrder.SupplierProduct.Dimensions, false);
                        item.Qty = supplierOrder.Quantity;
                        item.ForeignCurrencyCost = supplierOrder.SupplierProduct.ForeignCurrencyPrice;
                        item.Cost = supplierOrder.SupplierProduct.CostPrice;
                    }

                   
                    orders.Add((order, items));
                }

                progress.Report($"Saving {orders.Count} Orders");
                // Orders are saved first so they have IDs. The loop below then stamps each order's
                // ID onto its items before the items are saved.
                Client.Save(orders.Select(x => x.Item1), $"Created from {screenName} screen");

                foreach (var (order, items) in orders)
                {
                    foreach (var (source, item) in items)
                    {
                        item.PurchaseOrder.ID = order.ID;
                    }
                }
                // Items are saved after their order links are set. Allocations need the saved item
                // IDs.
                Client.Save(orders.SelectMany(x => x.Item2.Values), $"Created from {screenName} screen");
                
                var breakups = new List<PurchaseOrderItemAllocation>();
                progress.Report("Processing Breakups");
                foreach (var (_, items) in orders)
                {
                    foreach (var (source, item) in items)
                    {
                        foreach (var breakup in source.Breakups)
                        {
                            
                            // A breakup for the item's own job with no requisition item gets no
                            // allocation. For example, if the item's job is A, a breakup for A
                            // with an empty requisition ID is skipped, while a breakup for job B,
                            // or for A with a requisition ID, becomes an allocation.
                            if (breakup.JobID == item.Job.ID && breakup.JobRequiItemID == Guid.Empty) continue;
                            
                            var allocation = new PurchaseOrderItemAllocation();
                            allocation.Item.ID = item.ID;
                            allocation.Job.ID = breakup.JobID;
                            allocation.JobRequisitionItem.ID = breakup.JobRequiItemID;
                            allocation.Quantity = breakup.Quantity;
                            breakups.Add(allocation);
                        }
                    }
                }

                // Allocations are saved only when there are any, so a run with no qualifying
                // breakups makes no save call.
                if (breakups.Count > 0) Client.Save(breakups, $"Created from {screenName} Screen");
                
                
            });
            // Lists the PO number of each created order. With no results the list is empty and the
            // title reads "Created 0 orders".
            MessageWindow.ShowMessage(
                $"The following orders were created:\n- {string.Join("\n- ", orders.Select(x => x.Item1.PONumber))}", $"Created {orders.Count} orders");
        }

        private void StyleSelectButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new MultiSelectDialog<ProductStyle>(null,
                Columns.None<ProductStyle>().Add(x => x.ID).Add(x => x.Code));
            var result = dialog.ShowDialog();
            // A confirmed dialog applies the first selected style to the grid. A cancelled dialog
            // clears the style.
            if (result)
            {
                Grid.SetStyle(dialog.Data().ToObjects<ProductStyle>().First());
            }
            else if (!result)
            {
                Grid.SetStyle(null);
            }
        }

        private void Grid_OnSelectItem(object? sender, DynamicGridSelectionEventArgs e)
        {
            // Style selection is enabled only while the grid has at least one selected row.
            StyleSelectButton.IsEnabled = e.Rows != null && e.Rows.Length > 0;
        }

        private void CollapseModeBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }
    }
}
