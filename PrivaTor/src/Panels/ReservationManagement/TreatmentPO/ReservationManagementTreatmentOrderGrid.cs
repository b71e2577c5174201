/*
 * Lets the user split each treatment item's required quantity across supplier columns and turns
 * the split into purchase order lines. The first LoadColumns call runs LoadData once. LoadData
 * queries the supplier products for the items' treatment products, derives the supplier list,
 * sizes each item's quantity array to it and wires row refreshes. CalculateQuantities then puts
 * each item's full requirement on its default supplier. Suppliers, QuantityColumns, CostColumns
 * and every item's quantity slots share one index and must stay aligned. The _observing flag mutes
 * change notifications during bulk updates, and Results reads the final allocation together with
 * each supplier's chosen purchase order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syncfusion.Windows.Shared;
using Syncfusion.Data.Extensions;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using ObmeLor.WPF;

using Selnoto.Classes;
using ObmeLor.Clients;
using WindowsShortcutFactory;
using static PRS.Shared.Lucide;
using PRS.Shared;
using Syncfusion.Data;

namespace PrivaTor.Panels.ReservationManagement.TreatmentPO
{
    public class ReservationManagementTreatmentOrderGrid : DynamicItemsListGrid<ReservationManagementTreatmentPOItem>, ISpecificGrid
    {

        /// <summary>
        /// Sums every item's allocation over all supplier slots; for example, items totalling 5 and
        /// 3 give 8.
        /// </summary>
        public double TotalQuantity => Items.Sum(x => x.GetTotalQuantity());

        /// <summary>
        /// Built lazily from current state on each enumeration, supplier-major, so lines come out
        /// grouped by supplier in Suppliers order and then in item order.
        /// </summary>
        public IEnumerable<StockForecastTreatmentOrderingResult> Results
        {
            get
            {
                for (int orderIndex = 0; orderIndex < Suppliers.Length; orderIndex++)
                {
                    OrderSupplier supplier = Suppliers[orderIndex];
                    foreach (var item in Items)
                    {
                        double quantity = item.GetQuantity(orderIndex);
                        // Zero allocations produce no line; a slot holding a quantity still needs
                        // a supplier product for that supplier, found by the job rules of the
                        // two-argument lookup.
                        if (quantity == 0) continue;
                        SupplierProduct? supplierProduct = GetSupplierProduct(item, supplier.Supplier.ID);
                        if (supplierProduct == null) continue;
                        yield return new StockForecastTreatmentOrderingResult(supplier.Supplier, supplier.PurchaseOrder, item, quantity, supplierProduct);
                    }
                }
            }
        }

        /// <summary>
        /// Loaded sorted by supplier code and later appended to by the menu actions; every lookup
        /// takes the first match, so this order decides ties.
        /// </summary>
        private List<SupplierProduct> SupplierProducts = new();
        /// <summary>
        /// Slot i here matches QuantityColumns[i], CostColumns[i] and quantity slot i of every
        /// item; a null PurchaseOrder means a new order.
        /// </summary>
        private OrderSupplier[] Suppliers = Array.Empty<OrderSupplier>();

        private DynamicActionColumn[] QuantityColumns = Array.Empty<DynamicActionColumn>();
        private DynamicActionColumn[] CostColumns = Array.Empty<DynamicActionColumn>();
        private readonly Dictionary<Guid, Job> JobDetails = new();
        /// <summary>
        /// While false, Changed and the per-item change handlers do nothing, so bulk updates can
        /// run without a refresh per slot.
        /// </summary>
        private bool _observing = true;
        /// <summary>
        /// Makes LoadData run only on the first LoadColumns call, so later column rebuilds keep the
        /// loaded suppliers and quantities.
        /// </summary>
        private bool _loadedData;
        /// <summary>
        /// Pairs a supplier column with the purchase order picked in its group header, which
        /// Results hands on with each line.
        /// </summary>
        class OrderSupplier
        {
            public OrderSupplier(SupplierLink supplier, PurchaseOrder? purchaseOrder)
            {
                Supplier = supplier;
                PurchaseOrder = purchaseOrder;
            }

            public SupplierLink Supplier { get; set; }
            public PurchaseOrder? PurchaseOrder { get; set; }
        }
        /// <summary>
        /// Cleared on each column load and added to each time a quantity cell template is built.
        /// </summary>
        private List<QuantityControl> QuantityControls = new List<QuantityControl>();


        public ReservationManagementTreatmentOrderGrid() : base()
        {
            // Hides the product image ID column; the image preview action column added in
            // LoadColumns reads Product.Image.
            HiddenColumns.Add(x => x.Product.Image.ID);

            // Persists and restores the user's column layout under this key; SaveColumns,
            // LoadColumnsMenu and LoadColumns all delegate to it.
            ColumnsComponent = new DynamicGridCustomColumnsComponent<ReservationManagementTreatmentPOItem>(this, "ReservationManagementTreatmentOrderGrid");

        }

        private Component? _uiComponent;

        /// <summary>
        /// Created once on first access, so CreateUIComponent always returns the same component
        /// instance.
        /// </summary>
        private Component UIComponent
        {
            get
            {
                if (_uiComponent == null)
                    _uiComponent = new Component(this);
                return _uiComponent;
            }
        }

        protected override IDynamicGridUIComponent<ReservationManagementTreatmentPOItem> CreateUIComponent()
        {
            return UIComponent;
        }

        private void SetObserving(bool observing)
        {
            _observing = observing;
        }

        protected override void Changed()
        {
            if (_observing)
            {
                base.Changed();
            }
        }


        /// <summary>
        /// Clears every grid option and then enables only row filtering.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            options.Clear();
            options.FilterRows = true;
        }


        /// <summary>
        /// Fetches supplier products whose product is one of the items' treatment products and
        /// whose supplier is set, sorted by supplier code. The query loads only the listed columns.
        /// </summary>
        private void LoadData()
        {
            SupplierProducts = Client.Query<SupplierProduct>(
                Filter<SupplierProduct>.Where(x => x.Product.ID).InList(Items.Select(x => x.TreatmentProduct.ID).ToArray()).And(x => x.Supplier.ID).IsNotEqualTo(Guid.Empty),
                ObmeLor.Core.Columns
                    .None<SupplierProduct>()
                    .Add(x => x.ID)
                    .Add(x => x.Supplier.ID)
                    .Add(x => x.Job.ID)
                    .Add(x => x.Product.ID)
                    .Add(x => x.CostPrice)
                    .Add(x => x.Supplier.Code)
                    .Add(x => x.Product.TaxCode.ID)
                    .Add(x => x.TaxCode.ID),
                new SortOrder<SupplierProduct>(x => x.Supplier.Code)
            ).ToList<SupplierProduct>();

            // DistinctBy keeps each supplier's first occurrence, so the columns follow supplier
            // code order; no purchase order is chosen yet.
            Suppliers = SupplierProducts.Select(x => x.Supplier).DistinctBy(x => x.ID).Select(x => new OrderSupplier(x, null)).ToArray();

            foreach (var (itemIdx, item) in Items.WithIndex())
            {
                var qty = new double[Suppliers.Length];
                for (int i = 0; i < Suppliers.Length; i++)
                {
                    qty[i] = 0;
                }
                // Gives every item one zeroed slot per supplier before any quantity is read or
                // set.
                item.SetQuantities(qty);
                // Captures itemIdx, so this relies on Data.Rows[itemIdx] being the row for this
                // item. The handler refreshes each action column in that row except the quantity
                // column for slot i, which holds the editor that made the change, and then raises
                // DoChanged.
                item.Changed += (i, value) =>
                {
                    if (!_observing) return;
                    var row = Data.Rows[itemIdx];
                    foreach (var column in ActionColumns)
                    {
                        if (column != QuantityColumns[i])
                            UpdateCell(row, column);
                    }

                    DoChanged();
                };
            }

            // Runs after the slots exist, because it writes into every slot index.
            CalculateQuantities();
            _loadedData = true;
        }

        /// <summary>
        /// Puts the full RequiredQuantity on the default supplier's slot and zero elsewhere. For
        /// example, required 10 with the default at index 1 of 3 gives [0, 10, 0]. An item with no
        /// default supplier product gets all zeros. Notifications are muted during the loop, then
        /// one DoChanged and one redraw follow.
        /// </summary>
        private void CalculateQuantities()
        {
            SetObserving(false);
            foreach (var item in Items)
            {
                SupplierProduct? supplierProduct = GetSupplierProduct(item);
                for (int i = 0; i < Suppliers.Length; i++)
                {
                    var supplier = Suppliers[i];
                    if (supplierProduct != null && supplier.Supplier.ID == supplierProduct.Supplier.ID)
                        item.SetQuantity(i, item.RequiredQuantity);
                    else
                        item.SetQuantity(i, 0);
                }
            }
            SetObserving(true);
            DoChanged();
            InvalidateGrid();
        }

        #region Columns


        private DynamicGridCustomColumnsComponent<ReservationManagementTreatmentPOItem> ColumnsComponent;

        protected override void SaveColumns(DynamicGridColumns columns)
        {
            ColumnsComponent?.SaveColumns(columns);
        }

        protected override void LoadColumnsMenu(ContextMenu menu)
        {
            ColumnsComponent?.LoadColumnsMenu(menu);
        }

        /// <summary>
        /// Only the fixed item columns; the per-supplier quantity and cost columns are action
        /// columns built in LoadColumns.
        /// </summary>
        public override DynamicGridColumns GenerateColumns()
        {
            var Columns = new DynamicGridColumns<ReservationManagementTreatmentPOItem>();
            Columns.Add(x => x.Product.Code, 120, "Product");
            Columns.Add(x => x.Style.Code, 120, "Style");
            Columns.Add(x => x.Dimensions.UnitSize, 80, "Size");
            Columns.Add(x => x.TreatmentProduct.Code, 120, "Finish");
            Columns.Add(x => x.TreatmentProduct.Name, 0, "Treatment Product");
            Columns.Add(x => x.RequiredQuantity, 80, "Required");
            Columns.Add(x => x.Multiplier, 80, "Multiplier");

            return Columns;
        }

        private static System.Windows.Media.ImageSource _warning = PRS.Shared.Lucide.circle_alert;

        /// <summary>
        /// A null row is the header, which always shows the icon. A data row warns when its
        /// allocation falls short; for example, 6 allocated against 10 required shows the icon.
        /// </summary>
        private ImageSource? Warning_Image(CoreRow? row)
        {
            if (row == null)
                return _warning;
            var item = LoadItem(row);
            if (item.GetTotalQuantity() < item.RequiredQuantity)
                return _warning;
            return null;
        }

        private static System.Windows.Media.ImageSource _search = PRS.Shared.Lucide.settings_2;

        /// <summary>
        /// LoadData must run first because the supplier count decides how many column pairs are
        /// built. Action columns are rebuilt from scratch in this order: warning, image preview,
        /// one quantity and cost pair per supplier, then the row menu.
        /// </summary>
        protected override DynamicGridColumns LoadColumns()
        {
            if (!_loadedData)
                LoadData();

            ActionColumns.Clear();
            ActionColumns.Add(new DynamicImageColumn(Warning_Image)
                {
                    Position = DynamicActionColumnPosition.Start
                }
            );

            ActionColumns.Add(new DynamicImagePreviewColumn<ReservationManagementTreatmentPOItem>(x => x.Product.Image)
            {
                Position = DynamicActionColumnPosition.Start
            });

            var columns = ColumnsComponent!.LoadColumns();

            // Re-sized on every load, so after New Supplier grows Suppliers, the refresh adds the
            // extra pair.
            QuantityColumns = new DynamicActionColumn[Suppliers.Length];
            CostColumns = new DynamicActionColumn[Suppliers.Length];

            QuantityControls.Clear();
            for (int i = 0; i < Suppliers.Length; i++)
            {
                InitialiseSupplierColumn(i);
            }

            ActionColumns.Add(
                new DynamicMenuColumn(
                    BuildMenu
               )
            );


            return columns;
        }

        /// <summary>
        /// Builds two groupings. The existing one titles each supplier's quantity and cost pair
        /// with the supplier code. The added one also tags each group with the supplier index,
        /// which GetColumnGroupHeaderCellStyle uses to show that supplier's purchase order picker.
        /// </summary>
        protected override void ConfigureColumnGroups()
        {
            DynamicGridColumnGrouping grouping;


            grouping = GetColumnGrouping();
            for (int ctr = 0; ctr < Suppliers.Length; ctr++)
            {
                grouping.AddGroup(Suppliers[ctr].Supplier.Code, QuantityColumns[ctr], CostColumns[ctr]);
            }

            grouping = AddColumnGrouping();
            for (int ctr = 0; ctr < Suppliers.Length; ctr++)
            {
                grouping.AddGroup(Suppliers[ctr].Supplier.Code, QuantityColumns[ctr], CostColumns[ctr], ctr);
            }

        }

        /// <summary>
        /// Every closure here captures idx, so each column reads slot idx and Suppliers[idx] when
        /// it renders.
        /// </summary>
        private void InitialiseSupplierColumn(int idx)
        {
            // Offers a menu only when the first selected row has no supplier product for this
            // supplier; the menu item passes the item and idx to CreateSupplierProduct_Click.
            Func<CoreRow[], ContextMenu?> getContextMenu = rows =>
            {

                CoreRow? row = rows?.FirstOrDefault();

                if (row == null)
                    return null;

                var item = LoadItem(row);

                var supplierProduct = GetSupplierProduct(item, Suppliers[idx].Supplier.ID);
                if (supplierProduct != null)
                    return null;

                ContextMenu contextMenu = new ContextMenu();
                contextMenu.AddItem("Create Supplier Product", null, new Tuple<ReservationManagementTreatmentPOItem, int>(item, idx), CreateSupplierProduct_Click);
                return contextMenu;
            };

            // Builds a new QuantityControl each time the cell is created, and treats the row as
            // never null.
            QuantityColumns[idx] = new DynamicTemplateColumn(row =>
            {
                var item = LoadItem(row!);
                var control = new QuantityControl(this, item, idx);
                QuantityControls.Add(control);
                return control;
            })
            {
                HeaderText = "Qty.",
                Width = 60,
                ContextMenu = getContextMenu,
            };
            // A null row renders the header text. Otherwise the value is quantity × cost price ×
            // multiplier in currency; for example, 4 × 2.50 × 3 shows 30.00. The cell stays blank
            // when the supplier has no product for the item.
            CostColumns[idx] = new DynamicTextColumn(row =>
            {
                if (row == null)
                    return "Cost";

                var item = LoadItem(row);
                var qty = item.GetQuantity(idx);

                var supplierProduct = GetSupplierProduct(item, Suppliers[idx].Supplier.ID);

                return supplierProduct != null ? $"{qty * supplierProduct.CostPrice * item.Multiplier:C2}" : "";
            })
            {
                HeaderText = "Cost",
                Width = 70,
                ContextMenu = getContextMenu,
                GetSummary = () => new DynamicGridCustomSummary((rows) => Cost_Aggregate(idx, rows), "C2")
            };

            ActionColumns.Add(QuantityColumns[idx]);
            ActionColumns.Add(CostColumns[idx]);
        }


        /// <summary>
        /// Rows whose item has no supplier product for this supplier add 0 to the total.
        /// </summary>
        private double Cost_Aggregate(int supplierIdx, IEnumerable<CoreRow> rows)
        {
            return rows.Sum(row =>
            {
                var item = LoadItem(row!);
                var supplierProduct = GetSupplierProduct(item, Suppliers[supplierIdx].Supplier.ID);
                if (supplierProduct != null)
                    return item.GetQuantity(supplierIdx) * item.Multiplier * supplierProduct.CostPrice;

                return 0;

            });
        }

        /// <summary>
        /// Makes the supplier, product, style and job ID editors read-only, so the links set before
        /// opening the editor stay as set.
        /// </summary>
        private void EditSupplierProductGrid(DynamicGrid<SupplierProduct> grid)
        {
            grid.OnCustomiseEditor += (sender, items, column, editor) =>
            {
                if (
                    new Column<SupplierProduct>(x => x.Supplier.ID).IsEqualTo(column.ColumnName) ||
                    new Column<SupplierProduct>(x => x.Product.ID).IsEqualTo(column.ColumnName) ||
                    new Column<SupplierProduct>(x => x.Style.ID).IsEqualTo(column.ColumnName) ||
                    new Column<SupplierProduct>(x => x.Job.ID).IsEqualTo(column.ColumnName)
                )
                {
                    editor.Editable = editor.Editable.Combine(Editable.ReadOnly);
                }
            };
        }

        /// <summary>
        /// The header row gets no menu. New Supplier opens a single-selection dialog limited to
        /// suppliers that are not already columns, pre-fills a supplier product with the row's
        /// treatment product and that supplier, and opens it for editing. Cancelling either step
        /// leaves the grid unchanged.
        /// </summary>
        private void BuildMenu(DynamicMenuColumn column, CoreRow? row)
        {
            if (row == null)
                return;

            column.AddItem("New Supplier", null, a =>
            {
                if (a == null)
                    return;

                var supplierData = new MultiSelectDialog<Supplier>(
                    FilterBuilder.NotInList(Filter<Supplier>.Where(x => x.ID), Suppliers.ToArray(x => x.Supplier.ID)),
                    ObmeLor.Core.Columns.None<Supplier>().Add(x => x.ID).Add(x => x.Code),
                    false);

                if (!supplierData.ShowDialog())
                {
                    return;
                }

                // First throws if the dialog reports success but returns no rows.
                var supplier = supplierData.Data().Rows.First().ToObject<Supplier>();

                var item = LoadItem(a);
                var supplierProduct = new SupplierProduct();
                LookupFactory.DoLookup<SupplierProduct, Product, ProductLink>(supplierProduct, x => x.Product, item.TreatmentProduct.ID);
                supplierProduct.Supplier.CopyFrom(supplier);

                if (!DynamicGridUtils.EditEntity(supplierProduct, customiseGrid: EditSupplierProductGrid))
                    return;

                SupplierProducts.Add(supplierProduct);
                // Appends the new supplier at the end, so existing indexes, quantities and
                // purchase order choices keep their places.
                var suppliers = new OrderSupplier[Suppliers.Length + 1];
                int newIndex = Suppliers.Length;
                for (int i = 0; i < Suppliers.Length; i++)
                {
                    suppliers[i] = Suppliers[i];
                }
                suppliers[newIndex] = new OrderSupplier(supplierProduct.Supplier, null);

                foreach (var (itemIdx, _item) in Items.WithIndex())
                {
                    var qty = new double[suppliers.Length];
                    // Suppliers still holds the old array here, so this copies only the old slots
                    // and the new last slot starts at zero.
                    for (int i = 0; i < Suppliers.Length; i++)
                        qty[i] = _item!.GetQuantity(i);
                    qty[newIndex] = 0;
                    _item!.SetQuantities(qty);
                }

                // Swapped in only after every item has the longer quantity array, keeping slot
                // counts equal to the supplier count.
                Suppliers = suppliers;

                // Rebuilds the columns and groups, which adds the new supplier's pair.
                Refresh(true, true);
            });
        }

        /// <summary>
        /// Serves the cell menu of an existing supplier column. Once saved, the new supplier
        /// product joins the lookup list, and a redraw gives the row's cells for this supplier an
        /// editor and a cost in place of the grey blank.
        /// </summary>
        private void CreateSupplierProduct_Click(Tuple<ReservationManagementTreatmentPOItem, int> tuple)
        {
            var (item, supplierIndex) = tuple;

            var supplierProduct = new SupplierProduct();
            LookupFactory.DoLookup<SupplierProduct, Product, ProductLink>(supplierProduct, x => x.Product, item.TreatmentProduct.ID);
            supplierProduct.Supplier.CopyFrom(Suppliers[supplierIndex].Supplier);

            if (DynamicGridUtils.EditEntity(supplierProduct, customiseGrid: EditSupplierProductGrid))
            {
                SupplierProducts.Add(supplierProduct);
                InvalidateGrid();
            }
        }


        #endregion

        #region Filtering

        /// <summary>
        /// With matchJob false only the treatment product must match; with true, the item's job
        /// must also equal the supplier product's job.
        /// </summary>
        private static bool Matches(ReservationManagementTreatmentPOItem item, SupplierProduct supplierProduct, bool matchJob)
        {
            return item.TreatmentProduct.ID == supplierProduct.Product.ID &&
                (!matchJob || item.JRI.Job.ID == supplierProduct.Job.ID);
        }

        /// <summary>
        /// Default supplier choice. First it takes the supplier product whose ID equals the
        /// product's supplier link, if it is for the same treatment product and for the item's job
        /// or no job. Otherwise it takes one tied to the item's job, and then a general one with
        /// an empty job. Because of the query order, ties resolve to the lowest supplier code.
        /// </summary>
        private SupplierProduct? GetSupplierProduct(ReservationManagementTreatmentPOItem item)
        {
            // Filter on supplier first
            SupplierProduct? supplierProduct = SupplierProducts.FirstOrDefault(
                x => x.ID == item.Product.Supplier.ID
            );
            if (supplierProduct != null && Matches(item, supplierProduct, false)
                && (supplierProduct.Job.ID == item.JRI.Job.ID || supplierProduct.Job.ID == Guid.Empty))
                return supplierProduct;

            // This step needs an exact job match, so a supplier product with an empty job passes
            // here only when the item's job ID is empty too.
            supplierProduct = SupplierProducts.FirstOrDefault(
                x => Matches(item, x, true)
            );

            return supplierProduct ?? SupplierProducts.FirstOrDefault(x => Matches(item, x, false) && x.Job.ID == Guid.Empty);
        }

        /// <summary>
        /// Limits the candidates to one supplier and the item's treatment product, then prefers an
        /// exact job match over a supplier product with an empty job, and otherwise returns null.
        /// For example, an item on job B, where the supplier has products for job A and for no job,
        /// gets the one with no job.
        /// </summary>
        private SupplierProduct? GetSupplierProduct(ReservationManagementTreatmentPOItem item, Guid supplierID)
        {
            var possibles = SupplierProducts.Where(x => x.Supplier.ID == supplierID && Matches(item, x, false));
            var matchJob = possibles.FirstOrDefault(x => x.Job.ID == item.JRI.Job.ID);
            matchJob ??= possibles.FirstOrDefault(x => x.Job.ID == Guid.Empty);
            return matchJob;
        }

        #endregion




        #region UI Components

        /// <summary>
        /// Grid UI with frozen leading columns, grey backgrounds for unavailable supplier cells and
        /// purchase order pickers in the supplier group headers.
        /// </summary>
        private class Component : DynamicGridGridUIComponent<ReservationManagementTreatmentPOItem>
        {

            public Component(ReservationManagementTreatmentOrderGrid grid)
            {
                Parent = grid;
                Grid = grid;

                DataGrid.FrozenColumnCount = 9;
            }

            private ReservationManagementTreatmentOrderGrid Grid;



            protected override System.Windows.Media.Brush? GetCellSelectionBackgroundBrush()
            {
                return null;
            }

            protected override System.Windows.Media.Brush? GetCellBackground(ObmeLor.Core.CoreRow row, DynamicColumnBase column)
            {
                var item = Parent.LoadItem(row);

                if (column is DynamicActionColumn actionColumn)
                {
                    // A supplier column sits in at most one of the two arrays, so the other
                    // IndexOf returns -1 and Math.Max keeps the real index. For example, supplier
                    // 2's cost column gives max(-1, 2) = 2.
                    var idx = Math.Max(Grid.QuantityColumns.IndexOf(actionColumn), Grid.CostColumns.IndexOf(actionColumn));

                    if (idx != -1)
                    {
                        var supplierProduct = Grid.GetSupplierProduct(item, Grid.Suppliers[idx].Supplier.ID);
                        // Grey marks a supplier that has no supplier product for this item's
                        // treatment product and job.
                        if (supplierProduct == null)
                            return new SolidColorBrush(System.Windows.Media.Colors.Gainsboro);
                    }
                }
                return base.GetCellBackground(row, column);
            }

            protected override Style? GetColumnGroupHeaderCellStyle(DynamicGridColumnGroup group)
            {
                Style style = base.GetColumnGroupHeaderCellStyle(group);

                // Only groups tagged with a supplier index, from the grouping added in
                // ConfigureColumnGroups, get the picker. Stretch alignment and zero padding let it
                // fill the header cell.
                if (group.Tag is int index)
                {
                    style.AddSetter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
                    style.AddSetter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch);
                    style.AddSetter(Control.PaddingProperty, new Thickness(0));


                    style.AddSetter(ContentControl.ContentTemplateProperty, TemplateGenerator.CreateDataTemplate(() =>
                    {
                        // The button is added first and docked right, so the PO number box fills
                        // the rest; the box is disabled and only displays the value.
                        DockPanel panel = new DockPanel()
                        {
                            LastChildFill = true
                        };
                        Button button = new Button();
                        button.Content = new Image() { Source = _search };
                        button.Width = 25;
                        button.BorderBrush = System.Windows.Media.Colors.Silver.ToBrush();
                        button.BorderThickness = new Thickness(0.75, 0, 0, 0);
                        DockPanel.SetDock(button, Dock.Right);
                        panel.Children.Add(button);


                        Border border = new Border()
                        {
                            Background = System.Windows.Media.Colors.LightYellow.ToBrush(),
                            Margin = new Thickness(0, 0, 0, 0),
                            BorderThickness = new Thickness(0),
                        };

                        var text = new TextBox()
                        {
                            IsEnabled = false,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            Padding = new Thickness(2, 0, 0, 0),
                            Background = System.Windows.Media.Colors.LightYellow.ToBrush(),
                            BorderThickness = new Thickness(0),
                            Text = Grid.Suppliers[index].PurchaseOrder?.PONumber ?? "(New Order)"
                        };

                        border.Child = text;
                        DockPanel.SetDock(border, Dock.Top);
                        panel.Children.Add(border);


                        // Lists purchase orders for this supplier whose ClosedDate equals
                        // DateTime.MinValue. Picking one stores it on the OrderSupplier, which
                        // Results passes on. Cancelling the dialog resets the supplier to a new
                        // order.
                        button.Click += (o, e) =>
                        {
                            var supplier = Grid.Suppliers[index];

                            var purchaseOrderData = new MultiSelectDialog<PurchaseOrder>(
                                FilterBuilder.IsEqualTo(
                                    FilterBuilder.IsEqualTo(Filter<PurchaseOrder>.Where(x => x.ClosedDate), DateTime.MinValue)
                                        .And(x => x.Supplier.ID),
                                    supplier.Supplier.ID),
                                Columns.None<PurchaseOrder>().Add(x => x.ID).Add(x => x.PONumber),
                                false);

                            var result = purchaseOrderData.ShowDialog();
                            if (result)
                            {
                                var po = purchaseOrderData.Data().ToObjects<PurchaseOrder>()?.FirstOrDefault();

                                supplier.PurchaseOrder = po;
                                text.Text = po?.PONumber ?? "(New Order)";
                            }
                            else
                            {
                                if (!result)
                                {
                                    supplier.PurchaseOrder = null;
                                    text.Text = "(New Order)";
                                }
                            }
                        };

                        return panel;
                    }));
                    return style;
                }

                return style;
            }

        }

        /// <summary>
        /// One per quantity cell. It stays empty where the supplier has no supplier product for the
        /// item; otherwise it hosts an editor with a minimum of 0 that writes to the item's slot.
        /// </summary>
        private class QuantityControl : ContentControl
        {

            private ReservationManagementTreatmentPOItem Item;
            private int SupplierIndex;
            private readonly ReservationManagementTreatmentOrderGrid Parent;

            public QuantityControl(ReservationManagementTreatmentOrderGrid parent, ReservationManagementTreatmentPOItem item, int supplierIndex)
            {
                Parent = parent;
                Item = item;
                SupplierIndex = supplierIndex;

                UpdateControl();
            }

            public void UpdateControl()
            {
                var supplier = Parent.Suppliers[SupplierIndex];
                var supplierProduct = Parent.GetSupplierProduct(Item, supplier.Supplier.ID);

                if (supplierProduct == null)
                {
                    Content = null;
                    return;
                }

                var editor = new DoubleTextBox()
                {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Background = new SolidColorBrush(System.Windows.Media.Colors.LightYellow),
                    BorderThickness = new Thickness(0),
                    MinValue = 0,
                    Value = Item.GetQuantity(SupplierIndex)
                };
                editor.ValueChanged += (o, e) =>
                {
                    // Available = required minus what the other slots hold. For example, required
                    // 10 with a total of 7, of which this slot holds 3, gives 10 - 4 = 6.
                    double available = Item.RequiredQuantity - (Item.GetTotalQuantity() - Item.GetQuantity(SupplierIndex));

                    // A new value that is not a double counts as 0.
                    double newValue = e.NewValue as double? ?? 0;
                    // An entry above the limit is not stored. The editor is set back to the limit
                    // later through the dispatcher, outside this handler, so an entry of 8 against
                    // 6 available is clamped back to 6.
                    if (newValue > available)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            editor.Value = available;
                        });
                        return;
                    }
                    Item.SetQuantity(SupplierIndex, newValue);
                };
                Content = editor;
            }
        }

        #endregion
    }
}
