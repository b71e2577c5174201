/*
 * Builds the job requisition panel and turns selected requisition items into treatment purchase
 * orders. TreatmentPO_Click checks the selection and adds up each item's stock holdings from its
 * stock movements. It works out a cost multiplier per item and passes the candidate lines to an
 * ordering screen. One purchase order editor window opens per supplier that the user confirms.
 * When an order in one of those windows is saved, a shared grid's OnAfterSave finds the matching
 * window, which writes paired send and receive stock movements. PanelWrapper lets those windows
 * refresh the panel only while it is still open.
 */
using System;
using System.Collections.Generic;
using PrivaTor.Panels.ReservationManagement.TreatmentPO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor
{
    public partial class ReservationManagementPanel : UserControl, IPanel<JobRequisitionItem>
    {
        /// <summary>
        /// Loaded in Setup and edited in place by ConfigSettingsClick; TreatmentPO_Click also reads
        /// it to decide whether orders are issued automatically.
        /// </summary>
        private ReservationManagementGlobalSettings _globalSettings;
        
        public ReservationManagementPanel()
            : base()
        {
            InitializeComponent();
            // Every treatment PO window gets this wrapper instead of the panel itself, so Shutdown
            // can cut the link by clearing one property.
            PanelLink = new PanelWrapper(this);
        }

        private void Reconfigure()
        {
            // Raising OnUpdateDataModel after the grid reconfigures lets listeners rebuild against
            // all rows, not just the selection.
            JobRequiItems.Reconfigure();

            OnUpdateDataModel?.Invoke(this.SectionName, DataModel(Selection.All));
        }

        public bool IsReady { get; set; }

        public string SectionName => "Job Requisitions";

        public event DataModelUpdateEvent OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
            // The settings action is always added, but both treatment PO actions below need the
            // CanCreateTreatmentPO permission.
            ProductSetupActions.Standard(host);

            host.CreateSetupAction(new PanelAction()
            {
                Caption = "Reservation Management Settings",
                ImageSource = Lucide.pencil_ruler,
                OnExecute = ConfigSettingsClick,
            });

            if (Security.IsAllowed<CanCreateTreatmentPO>())
            {
                host.CreatePanelAction(new PanelAction("Treatment PO", Lucide.shopping_bag, TreatmentPO_Click));
            }

            // The settings are loaded on each click and saved only if the user confirms the
            // editor, so cancelling leaves the stored configuration as it was.
            host.CreateSetupActionIf<CanCreateTreatmentPO>("Treatment PO Settings", Lucide.shopping_cart, action =>
            {
                var globalConfigs = new GlobalConfiguration<TreatmentPOSettings>();
                
                var config = globalConfigs.Load();


                if (DynamicGridUtils.EditObject(config))
                {
                    globalConfigs.Save(config);
                }
            });
        }

        private void ConfigSettingsClick(PanelAction obj)
        {
            // The single loaded settings object is edited in place, so on confirm the grid's style
            // and due date thresholds are refreshed from it without reloading configuration.
            if (new DynamicItemsListGrid<ReservationManagementGlobalSettings>()
                .EditItems([_globalSettings]))
            {
                new GlobalConfiguration<ReservationManagementGlobalSettings>().Save(_globalSettings);
                JobRequiItems.CompanyDefaultStyle = _globalSettings.ProductStyle;

                JobRequiItems.DueDateAlert = _globalSettings.DueDateAlert;
                JobRequiItems.DueDateWarning = _globalSettings.DueDateWarning;
            }
        }

        public DataModel DataModel(Selection selection)
        {
            // Only the IDs of rows in the given selection are collected; an empty selection gives
            // an empty ID list, so the filter matches no requisition items.
            var values = JobRequiItems.ExtractValues(x => x.ID, selection).ToArray();

            return new BaseDataModel<JobRequisitionItem>(Filter<JobRequisitionItem>.Where(x => x.ID)
                .InList(values));
        }

        public void Heartbeat(TimeSpan time) { }

        public void Refresh()
        {
            JobRequiItems.Refresh(false, true);
        }

        public Dictionary<string, object[]> Selected()
        {
            // Selected rows are keyed by the entity name of JobRequisitionItem so hosts can find
            // them by entity type.
            return new()
            {
                [CoreUtils.EntityName(typeof(JobRequisitionItem))] = JobRequiItems.SelectedRows
            };
        }

        public void Setup()
        {
            // Settings must be loaded before the first refresh so the grid already has its alert,
            // warning and default style values when rows appear.
            _globalSettings = new GlobalConfiguration<ReservationManagementGlobalSettings>().Load();

            JobRequiItems.DueDateAlert = _globalSettings.DueDateAlert;
            JobRequiItems.DueDateWarning = _globalSettings.DueDateWarning;

            JobRequiItems.CompanyDefaultStyle = _globalSettings.ProductStyle;

            JobRequiItems.Refresh(true, false);
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
            // Clearing the wrapper means open treatment PO windows skip their panel refresh after
            // save instead of reaching a closed panel.
            PanelLink.Panel = null;
        }

        private PanelWrapper PanelLink;

        // This workaround is used because ISubPanels normally hold a strong reference to their
        // PanelHost. For example, when the TEO module is open, and the ReservationManagementPanel
        // is closed, it stays in the module manager because each TreatmentPO Window has a strong
        // reference to the Panel. Therefore, this class is used to hold a weak reference
        // to the panel instead.
        private class PanelWrapper
        {
            public PanelWrapper(ReservationManagementPanel panel)
            {
                Panel = panel;
            }
            
            public ReservationManagementPanel Panel { get; set; }
        }

        /// <summary>
        /// Holds one supplier's treatment purchase order editor together with the ordering results
        /// it was built from, so the stock movements can be written once that order is saved.
        /// </summary>
        private class ReservationManagementPanelTreatmentPOWindow
        {
            /// <summary>
            /// Matched by reference against the first saved item in the grid's OnAfterSave to find
            /// the window that owns the save.
            /// </summary>
            public PurchaseOrder Order { get; private set; }
            
            /// <summary>
            /// Kept in the same order as the purchase order lines, one per line; AfterSave turns
            /// each into a send and receive movement pair.
            /// </summary>
            private StockForecastTreatmentOrderingResult[] ResultItems;
            private PanelWrapper Panel;
            
            public DynamicEditorForm Form { get; private set; }

            public ReservationManagementPanelTreatmentPOWindow(SupplierPurchaseOrders grid,
                Tuple<PurchaseOrder, List<(PurchaseOrderItem, JobRequisitionItemLink, StockForecastTreatmentOrderingResult)>> order,
                StockForecastTreatmentOrderingResult[] resultItems,
                PanelWrapper panel)
            {
                Form = new DynamicEditorForm()
                {
                    Title = "Edit Treatment PO",
                };

                Order = order.Item1;
                ResultItems = resultItems;
                Panel = panel;

                Form.Form.DoChanged();
                // The vertical layout with a star height lets the editor pages fill the form's
                // remaining space.
                Form.SetLayout(new VerticalDynamicEditorGridLayout()
                {
                    EditorHeight = new GridLength(1, GridUnitType.Star),
                });

                // The shared grid sets up the form's pages for this order; the purchase order
                // items page is looked up from those pages next.
                grid.InitialiseEditorForm(Form, [order.Item1]);

                var poi = Form.Pages?.OfType<SupplierPurchaseOrderItemOneToMany>().FirstOrDefault();
                // Without the items page the form is still returned, but it has no lines or
                // allocations.
                if (poi is null)
                {
                    Logger.Send(LogType.Error, "", "Could not find POI page when saving treatment PO");
                    return;
                }

                // Lines are added in the same order as order.Item2, which the allocation loop
                // below relies on when it pairs poi.Items[index] with order.Item2[index].
                poi.Items.AddRange(order.Item2.Select(x => x.Item1));
                poi.Refresh(false, true);

                // The product is locked read-only both in the item editor and in the loaded grid
                // columns, so the treatment product chosen on the ordering screen cannot be
                // swapped.
                poi.OnCustomiseEditor += (form, items, column, editor) =>
                {
                    if (column.ColumnName == "Product.ID")
                    {
                        editor.Editable = EditableUtils.Combine(editor.Editable, Editable.ReadOnly);
                    }
                };
                
                poi.ColumnsLoaded += (o, args) =>
                {
                    var col = args.DataColumns.FirstOrDefault(x => x.ColumnName == "Product.ID");
                        
                    if (col is not null)
                    {
                        col.Editor.Editable = EditableUtils.Combine(col.Editor.Editable, Editable.ReadOnly);
                    }
                };
                
                
                poi.Simplified = true;
                // Adding and deleting rows is turned off so the lines stay aligned one-to-one with
                // the allocations and ResultItems built here.
                poi.Reconfigure(options =>
                {
                    options.AddRows = false;
                    options.DeleteRows = false;
                });

                // Each line is allocated in full to its requisition item and job. For example, a
                // line with Qty 12 gets an allocation of 12 against that requisition item.
                foreach (var (index, (_, jri, _)) in order.Item2.WithIndex())
                {
                    PurchaseOrderItemAllocation alloc = new PurchaseOrderItemAllocation();
                    alloc.Job.ID = jri.Job.ID;
                    alloc.JobRequisitionItem.ID = jri.ID;
                    alloc.Item.ID = order.Item2[index].Item1.ID;
                    alloc.Quantity = order.Item2[index].Item1.Qty;
                    
                    poi.Allocations.Add(new (poi.Items[index], alloc));
                }
            }
            
            public void AfterSave()
            {
                // Looks up the supplier's default location, falling back to Guid.Empty when the
                // supplier row or its location is missing; in that case no stock movements are
                // written.
                var defaultLocation = Client.Query<Supplier>(Filter<Supplier>.Where(x => x.ID).IsEqualTo(Order.Supplier.ID),
                    Columns.None<Supplier>().Add(x => x.DefaultLocation.ID))
                    .Rows
                    .FirstOrDefault()?
                    .Get<Supplier, Guid>(x => x.DefaultLocation.ID, usedefault: false) ?? Guid.Empty;

                if (defaultLocation != Guid.Empty)
                {
                    // Stock Movements
                    var holdings = StockHoldingExtensions.LoadStockHoldings(ResultItems.Select(x => x.Item),
                        Columns.None<StockHolding>().Add(x => x.AverageValue));

                    var movements = new List<StockMovement>();
                    foreach (var item in ResultItems)
                    {
                        // The send movement issues the treated quantity from the original holding,
                        // keeping that holding's job, style, location, product and dimensions.
                        var send = new StockMovement();
                        send.Job.CopyFrom(item.Item.Job);
                        send.Style.CopyFrom(item.Item.Style);
                        send.Location.CopyFrom(item.Item.Location);
                        send.Product.CopyFrom(item.Item.Product);
                        send.Dimensions.CopyFrom(item.Item.Dimensions);
                        send.Employee.ID = App.EmployeeID;
                        send.Date = DateTime.Now;
                        send.Issued = item.Quantity;
                        send.JobRequisitionItem.CopyFrom(item.Item.JRI);
                        send.Notes = "Stock movement for treatment purchase order created from Reservation Management";

                        // The receive side starts from CreateMovement on the send. It then books
                        // the same quantity into the supplier's default location, in the
                        // requisition item's style, which is the finish after treatment.
                        var receive = send.CreateMovement();
                        receive.Style.CopyFrom(item.Item.JRI.Style);
                        receive.Location.ID = defaultLocation;
                        receive.Employee.ID = App.EmployeeID;
                        receive.Date = send.Date;
                        receive.Received = item.Quantity;
                        receive.JobRequisitionItem.CopyFrom(item.Item.JRI);
                        receive.Notes = "Stock movement for treatment purchase order created from Reservation Management";

                        // Linking marks the two movements as one transfer rather than an unrelated
                        // issue and receipt.
                        StockMovement.LinkTransfers(send, receive);

                        // The holding key is product, style, location, job and dimensions of the
                        // send side. When no holding matches, both movements keep their default
                        // cost.
                        if (holdings.TryGetValue(new(send.Product.ID, send.Style.ID, send.Location.ID,
                                send.Job.ID, send.Dimensions), out var hold))
                        {
                            send.Cost = hold.AverageValue;
                            receive.Cost = hold.AverageValue;
                        }

                        movements.Add(send);
                        movements.Add(receive);
                    }

                    // All pairs are saved in a single call, after every item has been processed.
                    Client.Save(movements, "Treatment PO created from Reservation Management screen");

                    // The panel may already be shut down, in which case the wrapper's Panel is
                    // null and the refresh is skipped.
                    Panel.Panel?.JobRequiItems.Refresh(false, true);
                }
            }
        }
        
        private void TreatmentPO_Click(PanelAction action)
        {
            // Selected rows are keyed by ID; the checks below stop at the first rule that fails
            // and show its message.
            var jris = JobRequiItems.SelectedRows.ToObjects<JobRequisitionItem>()
                .ToDictionary(x => x.ID);

            if (jris.Count == 0)
            {
                MessageWindow.ShowMessage(
                    "Please select at least one job requisition item.",
                    "No items selected"
                );
                return;
            }

            // Every selected item must still need treatment, must have a style, and must share one
            // style and one job with the others. The later lookups rely on this single style and
            // job.
            if (jris.Values.Any(x => x.TreatmentRequired <= 0))
            {
                MessageWindow.ShowMessage(
                    "Please select only items requiring treatment.",
                    "Already treated"
                );
                return;
            }

            if (jris.Values.Any(x => x.Style.ID == Guid.Empty))
            {
                MessageWindow.ShowMessage(
                    "Please select only items with a style.",
                    "No style"
                );
                return;
            }

            if (jris.Values.Select(x => x.Style.ID).Distinct().Count() > 1)
            {
                MessageWindow.ShowMessage(
                    "Please select items with the same style only.",
                    "Multiple styles"
                );
                return;
            }
            
            if (jris.Values.Select(x => x.Job.ID).Distinct().Count() > 1)
            {
                MessageWindow.ShowMessage(
                    "Please select items from the same job only.",
                    "Multiple jobs"
                );
                return;
            }



            // Loads product, image, requisition, job and dimension details into the selected items
            // for the ordering screen, the order description and the line text.
            Client.EnsureColumns(jris.Values,
                Columns.None<JobRequisitionItem>()
                    .Add(x => x.Product.Code)
                    .Add(x => x.Product.Name)
                    .Add(x => x.Product.Image.ID)
                    .Add(x => x.Product.Image.FileName)
                    .Add(x => x.Requisition.Number)
                    .Add(x => x.Job.JobNumber)
                    .Add(x => x.Job.Name)
                    .Add(x => x.Dimensions.Value)
                    .Add(x => x.Dimensions.UnitSize)
            );
            
            // Builds current holdings per requisition item from its stock movements. Movements
            // already in the item's target style are dropped. The rest are grouped by job,
            // product, location, style and dimensions, and their units are summed. For example,
            // +10 and -4 for the same key give a holding of 6. The first movement of each group
            // supplies the link fields.
            var stockMovementResults = Client.Query<StockMovement>(
                Filter<StockMovement>.Where(x => x.JobRequisitionItem.ID).InList(jris.Keys.ToArray()),
                Columns.None<StockMovement>()
                    .Add(x => x.JobRequisitionItem.ID)
                    .Add(x => x.Job.ID)
                    .Add(x => x.Job.JobNumber)
                    .Add(x => x.Job.Name)
                    .Add(x => x.Product.ID)
                    .Add(x => x.Product.Code)
                    .Add(x => x.Product.Name)
                    .Add(x => x.Location.ID)
                    .Add(x => x.Location.Code)
                    .Add(x => x.Location.Description)
                    .Add(x => x.Style.ID)
                    .Add(x => x.Style.Code)
                    .Add(x => x.Style.Description)
                    .AddDimensionsColumns(x => x.Dimensions)
                    .Add(x => x.Units))
                .ToObjects<StockMovement>()
                .GroupBy(x => x.JobRequisitionItem.ID)
                .ToDictionary(x => x.Key, x =>
                {
                    var jri = jris[x.Key];
                    
                    return x
                        // We don't want to choose a holding if it is the same style/colour as the item
                        // that we want to treat.
                        .Where(a => a.Style.ID != jri.Style.ID)
                        .GroupBy(c => (c.Job.ID, c.Product.ID, c.Location.ID, c.Style.ID, c.Dimensions))
                        .ToDictionary(d => d.Key, e =>
                        {
                            var e2 = e.ToArray();

                            return new
                            {
                                e2[0].Job,
                                e2[0].Product,
                                e2[0].Location,
                                e2[0].Style,
                                e2[0].Dimensions,
                                Units = e2.Sum(b => b.Units)
                            };
                        });
                });
            
            // Since all selected items share one style, this normally returns a single style whose
            // StockTreatmentProduct names the product to purchase for treatment.
            var styleResults = Client.Query<ProductStyle>(
                    Filter<ProductStyle>.Where(x => x.ID).InList(jris.Values.Select(x => x.Style.ID).ToArray()),
                    Columns.None<ProductStyle>()
                        .Add(x => x.ID)
                        .Add(x => x.Code)
                        .Add(x => x.Description)
                        .Add(x => x.StockTreatmentProduct.ID))
                .ToObjects<ProductStyle>().ToDictionary(x => x.ID);
            
            
            // Loads the treatment products for those styles with the supplier, tax code and
            // treatment type data used for ordering and the multiplier.
            var productResults = Client.Query<Product>(
                    Filter<Product>.Where(x => x.ID)
                        .InList(styleResults.Select(x => x.Value.StockTreatmentProduct.ID)
                            .ToArray()),
                    Columns.None<Product>()
                        .Add(x => x.ID)
                        .Add(x => x.Code)
                        .Add(x => x.Name)
                        .Add(x => x.Supplier.ID)
                        .Add(x => x.TreatmentType.ID)
                        .Add(x => x.TreatmentType.Description)
                        .Add(x => x.TreatmentType.Calculation)
                        .Add(x => x.TaxCode.ID))
                .ToObjects<Product>().ToDictionary(x => x.ID);
            
            // Treatment parameters are keyed by (product, treatment type), matching the lookup
            // made for each requisition item below.
            var treatmentResults = Client.Query<ProductTreatment>(
                    Filter<ProductTreatment>.Where(x => x.Product.ID)
                        .InList(jris.Values.Select(x => x.Product.ID).ToArray()),
                    Columns.None<ProductTreatment>()
                        .Add(x => x.Product.ID)
                        .Add(x => x.TreatmentType.ID)
                        .Add(x => x.Parameter))
                .ToObjects<ProductTreatment>().ToDictionary(x => (x.Product.ID, x.TreatmentType.ID));
            
            var purchaseOrderItems = new List<ReservationManagementTreatmentPOItem>();

            foreach (var (jriID, jri) in jris)
            {
                // An item whose style did not load is skipped. A missing treatment product,
                // treatment type or parameter shows a message and cancels the whole operation.
                if (!styleResults.TryGetValue(jri.Style.ID, out var style))
                    continue;
                
                if (!productResults.TryGetValue(style.StockTreatmentProduct.ID, out var treatProduct))
                {
                    MessageWindow.ShowMessage($"No stock treatment product found for style {style.Code}", "Treatment product not found");
                    return;
                }
                
                if (treatProduct.TreatmentType.ID == Guid.Empty)
                {
                    MessageWindow.ShowMessage($"Treatment product {treatProduct.Code} does not have a treatment type", "No treatment type");
                    return;
                }

                if (!treatmentResults.TryGetValue((jri.Product.ID, treatProduct.TreatmentType.ID),
                        out var treatParam))
                {
                    MessageWindow.ShowMessage($"No treatment parameter found for product {jri.Product.Code} for treatment type {treatProduct.TreatmentType.Description}", "Treatment product not found");
                    return;
                }
                
                var allHoldings = stockMovementResults.GetValueOrDefault(jriID);

                // An item with no holdings outside its target style is reported and skipped, while
                // the remaining items are still processed.
                if (allHoldings == null || allHoldings.Count == 0)
                {
                    MessageWindow.ShowError($"Internal error for requisition {jri.Requisition.Number} for job {jri.Job.JobNumber}",
                        "No holdings even though TreatmentRequired is greater than 0.");
                    continue;
                }

                double multiplier;
                // With no calculation expression, the multiplier is Parameter times
                // Dimensions.Value; for example, parameter 0.5 and value 6 give 3. Otherwise the
                // expression is evaluated against the item's dimensions and parameter, and the
                // simple product is used if evaluation fails.
                if (treatProduct.TreatmentType.Calculation.IsNullOrWhiteSpace())
                {
                    multiplier = treatParam.Parameter * jri.Dimensions.Value;
                }
                else
                {
                    var model = new TreatmentTypeCalculationModel();

                    model.Dimensions.CopyFrom(jri.Dimensions);
                    model.Parameter = treatParam.Parameter;

                    var result = new CoreExpression<TreatmentTypeCalculationModel, double>(treatProduct.TreatmentType.Calculation).Evaluate(model);

                    if(!result.Get(out multiplier, out var ex))
                    {
                        MessageWindow.ShowError("Error calculating expression multiplier; using Parameter * Dimensions.Value instead.", ex);
                        multiplier = treatParam.Parameter * jri.Dimensions.Value;
                    }
                    
                }

                foreach (var (_, row) in allHoldings)
                {
                    
                    // Holdings whose summed units are zero, negative or close enough to zero are
                    // not offered for treatment.
                    if (!CoreUtils.IsEffectivelyGreaterThan(row.Units, 0))
                        continue;
                    
                    // Each positive holding becomes one candidate line, with the full holding as
                    // its required quantity and the computed multiplier for costing.
                    var item = new ReservationManagementTreatmentPOItem();
                    item.Product.CopyFrom(row.Product);
                    item.Style.CopyFrom(row.Style);
                    item.Job.CopyFrom(row.Job);
                    item.Location.CopyFrom(row.Location);
                    item.Dimensions.CopyFrom(row.Dimensions);
                    item.TreatmentProduct.CopyFrom(treatProduct);
                    item.Finish.CopyFrom(style);
                    item.JRI.CopyFrom(jri);
                    item.Multiplier = multiplier;
                    item.RequiredQuantity = row.Units;
                    
                    purchaseOrderItems.Add(item);
                }
            }

            var window = new ReservationManagementTreatmentOrderScreen(purchaseOrderItems);
            
            var dialogResult = window.ShowDialog();
            
            // Confirmed results are grouped by supplier, and each supplier gets its own purchase
            // order and editor window.
            if (dialogResult is true)
            {
                var orders = window.Results.GroupBy(x => x.Supplier.ID).ToDictionary(x => x.Key, x => x.ToArray());
            
                var supplierDefaults = Client.Query<Supplier>(
                    Filter<Supplier>.Where(x => x.ID).InList(orders.Keys.ToArray()),
                    Columns.None<Supplier>()
                        .Add(x => x.ID)
                        .Add(x => x.DefaultLocation.ID))
                    .ToObjects<Supplier>().ToDictionary(x => x.ID);

                bool alsoIssueOrder = false;

                // Orders are only marked issued for users with CanIssueTreatmentPurchaseOrders;
                // the AutoIssueTreatmentPOs setting skips the yes/no prompt.
                if (Security.IsAllowed<CanIssueTreatmentPurchaseOrders>())
                {
                    if (_globalSettings.AutoIssueTreatmentPOs)
                    {
                        alsoIssueOrder = true;
                    }
                    else if (MessageWindow.ShowYesNo(
                                 "Do you wish to mark the purchase order as issued?", "Mark as issued?"))
                    {
                        alsoIssueOrder = true;
                    }
                }
                
                SupplierPurchaseOrders grid = new SupplierPurchaseOrders();
                List<ReservationManagementPanelTreatmentPOWindow> windows = new();

                // One grid serves every window opened below. Its after-save handler runs the stock
                // movement step only for the window whose order was saved.
                grid.OnAfterSave += (editor, items) =>
                {
                    var order = items.FirstOrDefault();
                    
                    windows.FirstOrDefault(x => x.Order == order)?.AfterSave();
                };
                
                foreach (var (supplierID, perSupplier) in orders)
                {
                    // If the ordering screen picked an existing purchase order for this supplier,
                    // it is reused with its editor columns loaded. Otherwise a new order is built
                    // from the first result.
                    var order = perSupplier.First().PurchaseOrder;
                    
                    if (order is null)
                    {
                        order = new PurchaseOrder();

                        order.RaisedBy.ID = App.EmployeeID;
                        
                        var one = perSupplier.First();
                        var style = one.Item.Finish;
                        var job = one.Item.JRI.Job;
                        var product = one.SupplierProduct;
                        
                        // The label shows whether the supplier product's price is tied to a job.
                        // For example, a description reads "style code - style description | job
                        // number - job name | Job price: cost price".
                        var price = product.Job.ID == Guid.Empty ? "Default rate" : "Job price";
                        
                        order.Description = $"{style.Code} - {style.Description} | {job.JobNumber} - {job.Name} | {price}: {product.CostPrice:C2}";
                        order.DueDate = DateTime.Today.AddDays(7);

                        order.Notes = ["Treatment purchase order raised by " + App.EmployeeName + " from Reservation Management screen"];
                        
                        
                        // Fills the order's supplier link from the supplier ID through the lookup
                        // factory.
                        LookupFactory.DoLookup<PurchaseOrder, Supplier, SupplierLink>(order, x => x.Supplier, supplierID);
                    }
                    else
                    {
                        Client.EnsureColumns(order, DynamicGridUtils.LoadEditorColumns<PurchaseOrder>(null));
                    }
                    
                    if (alsoIssueOrder)
                    {
                        order.IssuedBy.ID = App.EmployeeID;
                        order.IssuedDate = DateTime.Now;
                    }

                    var items = new List<(PurchaseOrderItem, JobRequisitionItemLink, StockForecastTreatmentOrderingResult)>();
                    
                    // Items are built in the same order as perSupplier, so index k in items,
                    // perSupplier and the window's ResultItems all refer to the same result.
                    foreach (var item in perSupplier)
                    {
                        var poi = new PurchaseOrderItem();
                        poi.Product.ID = item.Item.TreatmentProduct.ID;
                        
                        // The supplier product's tax code is used when set, otherwise the
                        // treatment product's.
                        poi.TaxCode.ID = item.SupplierProduct.TaxCode.ID != Guid.Empty 
                            ? item.SupplierProduct.TaxCode.ID 
                            : item.Item.TreatmentProduct.TaxCode.ID;

                        poi.ItemImage.ID = item.Item.JRI.Product.Image.ID;
                        poi.ItemImage.FileName = item.Item.JRI.Product.Image.FileName;
                        
                        items.Add((poi, item.Item.JRI, item));
                    }
                    
                    var productLookups = (from item in items
                            select new Tuple<PurchaseOrderItem, Guid>(item.Item1,
                                item.Item1.Product.ID))
                        .ToArray();
                    // The tax lookup is keyed on the supplier product's tax code for each line, by
                    // matching index in perSupplier.
                    var tax = (from item in items.WithIndex()
                            select new Tuple<PurchaseOrderItem, Guid>(item.Value.Item1,
                                perSupplier[item.Key].SupplierProduct.TaxCode.ID))
                        .ToArray();
                    var jobLookups = (from item in items 
                            select new Tuple<PurchaseOrderItem, Guid>(item.Item1, item.Item2.Job.ID))
                        .ToArray();

                    // These lookups fill the product, tax code and job link details on each line
                    // from the IDs paired with it above.
                    LookupFactory.DoLookups<PurchaseOrderItem, Product, ProductLink>(productLookups, x => x.Product);
                    LookupFactory.DoLookups<PurchaseOrderItem, TaxCode, TaxCodeLink>(tax, x => x.TaxCode);
                    LookupFactory.DoLookups<PurchaseOrderItem, Job, JobLink>(jobLookups, x => x.Job);
                    
                    foreach (var (stockIndex, stock) in perSupplier.WithIndex())
                    {
                        var poi = items[stockIndex].Item1;
                        poi.Qty = stock.Quantity;
                        // Line cost is the supplier's cost price scaled by the treatment
                        // multiplier; for example, a cost price of 2.00 and a multiplier of 3 give
                        // 6.00.
                        poi.Cost = stock.SupplierProduct.CostPrice * stock.Item.Multiplier;
                        poi.Description = $"Treatment for {stock.Item.JRI.Product.Name} ({stock.Item.Product.Code}/{stock.Item.Product.Name}) - Size: {stock.Item.JRI.Dimensions.UnitSize}";
                    }

                    // The window gets PanelLink rather than the panel, so Shutdown can stop it
                    // from refreshing a closed panel.
                    var gg = new ReservationManagementPanelTreatmentPOWindow(grid,
                        new Tuple<PurchaseOrder, List<(PurchaseOrderItem, JobRequisitionItemLink, StockForecastTreatmentOrderingResult)>>(
                            order, items),
                        perSupplier, PanelLink);
                
                    // The form is shown modelessly and registered as a global sub panel. It is
                    // also added to windows so the shared grid's after-save handler can find it.
                    gg.Form.Show();
                    
                    ISubPanelHost.Global.AddSubPanel(gg.Form);
                    windows.Add(gg);
                }
            }
        }
    }
}
