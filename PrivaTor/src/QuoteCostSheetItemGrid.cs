/*
 * Shows the line items of one quote cost sheet as a tree, with kit header rows and product rows
 * nested under them by Kit.ID. The grid follows the Master cost sheet: Reload adds a filter for
 * that sheet, and CreateItem links new items to it. SetupCostSheet deletes a sheet's items and
 * activities, then rebuilds them from the kits, kit products and kit labour of a source cost
 * sheet, pricing each new line. UpdatePricingClick reprices the grid's product lines and the
 * sheet's activity lines from product, customer, supplier and activity charge data. The nested
 * UIComponent classes draw kit rows as headers and, on drag-drop, move dropped items into the
 * target kit before moving the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// A master-detail grid whose rows belong to the QuoteCostSheet in Master, while Quote supplies
    /// the customer that pricing uses.
    /// </summary>
    public class QuoteCostSheetItemGrid : DynamicDataGrid<QuoteCostSheetItem>, IMasterDetailControl<QuoteCostSheet, QuoteCostSheetItem>
    {

        /// <summary>
        /// The cost sheet whose items are shown. A null master, or one with an empty ID, makes the
        /// filter match nothing and blocks item creation.
        /// </summary>
        public QuoteCostSheet Master { get; set; }

        /// <summary>
        /// Only Update Pricing reads this, for the customer ID, and that button does nothing while
        /// it is null.
        /// </summary>
        public Quote Quote { get; set; }

        /// <summary>
        /// Matches items whose CostSheet.ID equals Master.ID. For a null Master, Master?.ID is a
        /// null Guid? and does not equal Guid.Empty, so the second test is what catches null. In
        /// both cases a None filter is returned, so no rows load instead of every unlinked item.
        /// </summary>
        public Filter<QuoteCostSheetItem> MasterDetailFilter
        {
            get
            {
                return Master?.ID == Guid.Empty || Master == null ? new Filter<QuoteCostSheetItem>().None() : 
                    FilterBuilder.IsEqualTo(
                    Filter<QuoteCostSheetItem>.Where(x => x.CostSheet.ID), Master?.ID
                );
            }
        }
        
        /// <summary>
        /// Raised in place of the grid's normal add, so whoever handles it decides how a new line
        /// is made.
        /// </summary>
        public event Action AddEvent;

        /// <summary>
        /// Adds the Reset and Update Pricing toolbar buttons, hides the key, cost and type columns,
        /// and adds a per-row menu column.
        /// </summary>
        public QuoteCostSheetItemGrid() : base()
        {
            AddEditButton("Reset Cost Sheet", null, ResetCostSheetClick);
            AddEditButton("Update Pricing", null, UpdatePricingClick);
            HiddenColumns.Add(x => x.Kit.ID);
            HiddenColumns.Add(x => x.Product.ID);
            HiddenColumns.Add(x => x.Cost);
            HiddenColumns.Add(x => x.Type);
            
            ActionColumns.Add(new DynamicMenuColumn(MenuBuild));
        }

        /// <summary>
        /// Builds the per-row menu, which has one entry that adds a product to the kit of the
        /// clicked row.
        /// </summary>
        private void MenuBuild(DynamicMenuColumn column, CoreRow row)
        {
            // Without a row there is no kit for the new item to join.
            if (row == null) return;
            WPFUtils.AddItem(column.GetMenu(), "New Item", null, row, NewItem);

        }

        /// <summary>
        /// Makes a product line in the same kit as the clicked row and lets the user edit it. If
        /// the edit is accepted, the item is added to both the displayed Data table and MasterData,
        /// and the two rows are paired so the grid treats them as one record.
        /// </summary>
        private void NewItem(CoreRow row)
        {
            var item = CreateItem();
            item.Type = QuoteCostSheetItemLineType.Product;
            // The kit comes from the clicked row, whether it is a header or a product, because
            // both carry Kit.ID.
            item.Kit.ID = row.Get<QuoteCostSheetItem, Guid>(x => x.Kit.ID);
            if (EditItems(new[] { item }))
            {
                var data = Data.NewRow(false);
                ObjectToRow(item, data);
                Data.Rows.Add(data);

                var master = MasterData.NewRow(false);
                
                ObjectToRow(item, master);
                MasterData.Rows.Add(master);

                // Pairs the displayed row with its master copy in the grid's record map.
                _recordmap[data] = master;
                
                // The grid is refreshed with the added row first, then the row is moved to sit
                // directly below the clicked row (row.Index + 1).
                InvalidateGrid();
                MoveRows(new[] { data }, row.Index + 1, false);
            }
        }

        /// <summary>
        /// Turns on the record count and the column picker on top of the base options.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
        }

        protected override void OnColumnsLoaded(List<DynamicColumnBase> columns, DynamicGridColumnGroupings groupings)
        {
            base.OnColumnsLoaded(columns, groupings);
            // Drops the first loaded column. The list must hold at least one column, or RemoveAt
            // throws.
            columns.RemoveAt(0);
        }

        /// <summary>
        /// Adding never creates an item here. It only raises AddEvent, which does nothing if no
        /// handler is attached.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            AddEvent?.Invoke();
        }

        /// <summary>
        /// Needs a saved master and a Yes from the user, then rebuilds the items from the master's
        /// linked CostSheet through SetupCostSheet. DoChanged runs only when SetupCostSheet reports
        /// that something was deleted or saved.
        /// </summary>
        private bool ResetCostSheetClick(Button btn, CoreRow[] rows)
        {
            if (Master == null || Master.ID == Guid.Empty)
            {
                MessageWindow.ShowMessage("Please select a cost sheet first!", "No cost sheet selected");
                return false;
            }

            if (!MessageWindow.ShowYesNo(
                    "This will reset all the items in this cost sheet!\n\nAre you sure you wish to continue?",
                    "Confirm Reset"))
                return false;

            var result = SetupCostSheet(Master.ID, Master.CostSheet.ID);

            if (result)
                DoChanged();
            return result;
        }

        /// <summary>
        /// Static, so it runs with just the two IDs and no grid. The steps run in order: delete the
        /// quote cost sheet's existing items and activities, load kits with their products and
        /// labour in one multi-query, build the new lines, then save them. Returns true if anything
        /// was deleted or saved. Progress is shown on entry and closed at the end.
        /// </summary>
        public static bool SetupCostSheet(Guid quotecostsheetid, Guid costsheetid)
        {
            var result = false;
        
            Progress.Show("Clearing out old Items");

            // Only IDs are loaded, which is all the delete needs.
            var items = Client.Query(
                    FilterBuilder.IsEqualTo(
                        Filter<QuoteCostSheetItem>.Where(x => x.CostSheet.ID), quotecostsheetid),
                    Columns.None<QuoteCostSheetItem>()
                        .Add(x => x.ID)).
                ToArray<QuoteCostSheetItem>();
                    
            if (items.Length > 0)
            {
                result = true;
                Client.Delete(items, "");
            }

            var labour = Client.Query(
                    FilterBuilder.IsEqualTo(
                        Filter<QuoteCostSheetActivity>.Where(x => x.CostSheet.ID), quotecostsheetid),
                    Columns.None<QuoteCostSheetActivity>()
                        .Add(x => x.ID)).
                ToArray<QuoteCostSheetActivity>();
                    
            if (labour.Length > 0)
            {
                result = true;
                Client.Delete(labour, "");
            }

            // New lines are gathered here and saved in bulk once every kit has been processed.
            var products = new List<QuoteCostSheetItem>();
            var activities = new List<QuoteCostSheetActivity>();
            
                        
            Progress.SetMessage("Loading Kits");
            // Three keyed queries in one round trip. The first gets the cost sheet's kits with a
            // non-empty Kit.ID, ordered by Sequence. The other two get the products and labour of
            // those same kits through a sub-query on the same kit filter, so all three sets cover
            // the same kits.
            var kits = Client.QueryMultiple(
                    new KeyedQueryDef<CostSheetKit>(
                        FilterBuilder
                            .IsNotEqualTo(
                                FilterBuilder.IsEqualTo(
                                    Filter<CostSheetKit>.Where(x => x.CostSheet.ID), costsheetid
                                ).And(x => x.Kit.ID),
                                Guid.Empty
                            ),
                        Columns.None<CostSheetKit>()
                            .Add(x => x.ID)
                            .Add(x => x.Kit.ID)
                            .Add(x => x.Kit.Description),
                        new SortOrder<CostSheetKit>(x => x.Sequence)
                    ),
                    new KeyedQueryDef<KitProduct>(
                        FilterBuilder.InQuery(
                            Filter<KitProduct>.Where(x => x.Kit.ID),
                            FilterBuilder.IsNotEqualTo(
                                FilterBuilder.IsEqualTo(
                                    Filter<CostSheetKit>.Where(x => x.CostSheet.ID), costsheetid
                                ).And(x => x.Kit.ID),
                                Guid.Empty
                            ),
                            x => x.Kit.ID
                        ),
                        Columns.None<KitProduct>()
                            .Add(x => x.Multiplier)
                            .Add(x => x.Kit.ID)
                            .Add(x => x.Product.ID)
                            .Add(x => x.Product.Name)
                            .Add(x => x.Product.TaxCode.ID)
                            .Add(x => x.Product.TaxCode.Rate)
                            .Add(x => x.Product.Chargeable)
                            .Add(x => x.Product.NettCost)
                            .Add(x => x.Product.DefaultMarkUp),
                        new SortOrder<KitProduct>(x => x.Sequence)
                    ),
                    new KeyedQueryDef<KitLabour>(
                        FilterBuilder.InQuery(
                            Filter<KitLabour>.Where(x => x.Kit.ID),
                            FilterBuilder.IsNotEqualTo(
                                FilterBuilder.IsEqualTo(
                                    Filter<CostSheetKit>.Where(x => x.CostSheet.ID), costsheetid
                                ).And(x => x.Kit.ID),
                                Guid.Empty
                            ),
                            x => x.Kit.ID
                        ),
                        Columns.None<KitLabour>()
                            .Add(x => x.Kit.ID)
                            .Add(x => x.Activity.ID)
                            .Add(x => x.Activity.Description)
                            .AddSubColumns(x => x.Activity.Charge, Columns.Local<ActivityCharge>()
                                    .Add(x => x.TaxCode.ID)
                                    .Add(x => x.TaxCode.Rate))
                            .Add(x => x.Duration)
                    )
                );
            // Groups products and labour by kit ID so the loop can look up each kit's lines. A kit
            // with no entry simply gets no child lines.
            var productscache = CoreUtils.GroupByDictionary(kits.GetObjects<KitProduct>(), x=> x.Kit.ID);
            var activitycache = CoreUtils.GroupByDictionary(kits.GetObjects<KitLabour>(), x=> x.Kit.ID);

            // Kits are visited in Sequence order. Each kit's header item and header activity are
            // added before its products and activities, so headers come before their children in
            // the saved lists.
            foreach (var item in kits.GetObjects<CostSheetKit>())
            {
                Progress.SetMessage($"Processing {item.Kit.Description}");
                // Each kit yields one header item and one header activity, both carrying the kit's
                // description.
                var kititem = new QuoteCostSheetItem
                {
                    Type = QuoteCostSheetItemLineType.Kit,
                    CostSheet = { ID = quotecostsheetid },
                    Description = item.Kit.Description
                };
                kititem.Kit.CopyFrom(item.Kit);
                products.Add(kititem);
                
                var kitactivity = new QuoteCostSheetActivity()
                {
                    Type = QuoteCostSheetActivityLineType.Kit,
                    CostSheet = { ID = quotecostsheetid },
                    Description = item.Kit.Description
                };
                kitactivity.Kit.CopyFrom(item.Kit);
                activities.Add(kitactivity);
                
                if (productscache.TryGetValue(item.Kit.ID, out var kitproducts))
                {
                    foreach (var itm in kitproducts)
                    {
                        var product = new QuoteCostSheetItem
                        {
                            Type = QuoteCostSheetItemLineType.Product,
                            CostSheet = { ID = quotecostsheetid }
                        };
                        product.Kit.CopyFrom(item.Kit);
                        product.Product.ID = itm.Product.ID;
                        product.Description = itm.Product.Name;
                        product.TaxCode.ID = itm.Product.TaxCode.ID;
                        product.TaxCode.Rate = itm.Product.TaxCode.Rate;
                        // Qty is taken from the kit product's Multiplier.
                        product.Qty = itm.Multiplier;
                        
                        // Non-chargeable products keep the default Cost. A chargeable product's
                        // Cost is its nett cost plus the default mark-up percentage: nett 50 with
                        // mark-up 20 gives 50 * 120 / 100 = 60.
                        if (itm.Product.Chargeable)
                        {
                            product.Cost = itm.Product.NettCost * (itm.Product.DefaultMarkUp + 100) / 100;
                        }
                        
                        products.Add(product);
                    }
                }

                if (activitycache.TryGetValue(item.Kit.ID, out var kitactivities))
                {
                    foreach (var activity in kitactivities)
                    {
                        var act = new QuoteCostSheetActivity
                        {
                            Type = QuoteCostSheetActivityLineType.Activity,
                            CostSheet = { ID = quotecostsheetid }
                        };
                        act.Kit.CopyFrom(item.Kit);
                        act.Activity.CopyFrom(activity.Activity);
                        act.Description = activity.Activity.Description;
                        act.Duration = activity.Duration;

                        // A chargeable activity's duration is rounded with Ceiling to the charge
                        // period and priced at the rate per period, then the fixed charge is added
                        // and the total is raised to the minimum. Example: period 30 min, rate 40,
                        // duration rounded to 1 h; the hourly rate is 40 / 0.5 = 80, so with a
                        // fixed charge of 10 the result is max(90, minimum).
                        if (activity.Activity.Charge.Chargeable)
                        {
                            // A zero ChargePeriod falls back to one hour, which also keeps the
                            // per-hour division from dividing by zero.
                            var period = !activity.Activity.Charge.ChargePeriod.Equals(TimeSpan.Zero) ? activity.Activity.Charge.ChargePeriod : TimeSpan.FromHours(1);
                            var duration = act.Duration.Ceiling(period);
                            var perhour = activity.Activity.Charge.ChargeRate / period.TotalHours;

                            var charge = Math.Max(
                                activity.Activity.Charge.FixedCharge +
                                duration.TotalHours * perhour,
                                activity.Activity.Charge.MinimumCharge
                            );
                            
                            // The tax code and ExTax are set only for chargeable activities; other
                            // activities keep their defaults.
                            act.TaxCode.CopyFrom(activity.Activity.Charge.TaxCode);
                            act.ExTax = charge;
                        }
                        
                        activities.Add(act);
                    }
                }
            }

            Progress.SetMessage("Saving Items");
            
            // Empty lists are not saved. result becomes true when anything is saved, so a sheet
            // with no kits and no old lines returns false.
            if (products.Count > 0)
            {
                result = true;
                Client.Save(products, "");
            }

            if (activities.Count > 0)
            {
                result = true;
                Client.Save(activities, "");
            }
            
            Progress.Close();
            
            return result;
        }

        /// <summary>
        /// Needs both Quote and Master. Once the user picks a pricing type, a modal progress task
        /// reprices the grid's product lines and then the sheet's activity lines, saving only
        /// changed records, and DoChanged runs only if something was saved. Returns true whenever
        /// both are set, even if the dialog is cancelled.
        /// </summary>
        private bool UpdatePricingClick(Button arg1, CoreRow[] arg2)
        {
            if (Quote == null || Master == null)
                return false;

            bool bResult = false;

            CostSheetPricingSelection selection = new CostSheetPricingSelection();
            if (selection.ShowDialog() == true)
            {
                var type = selection.PricingType;

                Progress.ShowModal("Updating Costs", progress =>
                {
                    // Product lines are read from the rows in Data rather than queried. Kit
                    // headers and lines without a valid product are skipped.
                    var items = new List<QuoteCostSheetItem>();

                    foreach (var row in Data.Rows)
                    {
                        var item = row.ToObject<QuoteCostSheetItem>();
                        if (item.Product.IsValid() && item.Type == QuoteCostSheetItemLineType.Product)
                            items.Add(row.ToObject<QuoteCostSheetItem>());
                    }

                    // These are the IDs of the products to price. If there are none, product
                    // repricing is skipped, but activities are still updated.
                    var products = items.ToArray(x => x.Product.ID);
                    
                    if (products.Length > 0)
                    {
                        progress.Report("Loading Products");

                        // Loads the chargeable product instances, this customer's product
                        // discounts, and each product's nett cost, mark-up and supplier. Supplier
                        // prices are added below only when the pricing type uses them.
                        var tasks = new List<IKeyedQueryDef>
                        {
                            new KeyedQueryDef<ProductInstance>(
                                FilterBuilder
                                    .InList(
                                        FilterBuilder
                                            .IsEqualTo(Filter<ProductInstance>.Where(x => x.Charge.Chargeable), true)
                                            .And(x => x.Product.ID),
                                        products
                                    ),
                                Dimensions.AddDimensionsColumns(Columns.None<ProductInstance>()
                                        .Add(x => x.Product.ID)
                                        .Add(x => x.Style.ID),
                                    x => x.Dimensions)
                                    .Add(x => x.Charge.PriceType)
                                    .Add(x => x.Charge.Price)
                                    .Add(x => x.Charge.Markup)
                            ),
                            new KeyedQueryDef<CustomerProduct>(
                                FilterBuilder
                                    .IsEqualTo(
                                        Filter<CustomerProduct>.Where(x => x.Customer.ID),
                                        Quote.Customer.ID
                                    ),
                                Columns.None<CustomerProduct>()
                                    .Add(x => x.Product.ID)
                                    .Add(x => x.Discount)
                            ),
                            new KeyedQueryDef<Product>(
                                FilterBuilder.InList(
                                    Filter<Product>.Where(x => x.ID),
                                    products
                                ),
                                Columns.None<Product>()
                                    .Add(x => x.ID)
                                    .Add(x => x.NettCost)
                                    .Add(x => x.DefaultMarkUp)
                                    .Add(x => x.Supplier.ID)
                                    .Add(x => x.Supplier.Supplier.ID)),

                        };
                        if (type != PricingType.Nominal)
                        {
                            tasks.Add(new KeyedQueryDef<SupplierProduct>(
                                FilterBuilder.InList(
                                    Filter<SupplierProduct>.Where(x => x.Product.ID),
                                    products
                                ),
                                Columns.None<SupplierProduct>()
                                    .Add(x => x.Supplier.ID)
                                    .Add(x => x.Product.ID)
                                    .Add(x => x.CostPrice)
                            ));
                        }

                        var results = Client.QueryMultiple(tasks);
                        // Instances are keyed by product, style and dimensions, and only the first
                        // of any duplicates is kept.
                        var productinstances = results.GetObjects<ProductInstance>().GroupBy(x=> (x.Product.ID, x.Style.ID, x.Dimensions)).ToDictionary(x=> x.Key, x=> x.First());
                        var customerprices =
                            results.GetObjects<CustomerProduct>().GroupByDictionary(x => x.Product.ID);
                        var productlu = results.GetObjects<Product>().ToDictionary(x => x.ID);
                        // Null for Nominal pricing. The ?. lookups below allow for that.
                        var supplierprices = type!= PricingType.Nominal ? results.GetObjects<SupplierProduct>().GroupByDictionary(x => x.Product.ID) : null;

                        foreach (var product in items)
                        {
                            var instance = productinstances.GetValueOrDefault((product.Product.ID, product.Style.ID, product.Dimensions));
                            var productitem = productlu.GetValueOrDefault(product.Product.ID);
                            var customerpricing =
                                customerprices.GetValueOrDefault(product.Product.ID)?.FirstOrDefault();
                            // Turns the customer discount into a factor: a discount of 15 gives 1
                            // - 15 / 100 = 0.85. With no customer entry the factor is 1.
                            var multiplier = 1 - (customerpricing?.Discount ?? 0) / 100;
                                
                            // Items with no matching chargeable instance fall back to a mark-up
                            // on the product's nett cost, or on the item's current cost when the
                            // product no longer loads.
                            if (instance != null && productitem != null)
                            {

                                // FixedPrice uses the instance price times the discount factor.
                                // MarkUpOnCost picks a base cost by pricing type: nett cost, the
                                // price from the product's own supplier, or the lowest supplier
                                // price, each falling back to nett cost. It then adds the instance
                                // mark-up: base 80, mark-up 25 and factor 0.9 give 80 * 1.25 * 0.9
                                // = 90. Any other price type or pricing type throws.
                                product.Cost = instance.Charge.PriceType switch
                                {
                                    ProductPriceType.FixedPrice => instance.Charge.Price * multiplier,
                                    ProductPriceType.MarkUpOnCost => (type switch
                                    {
                                        PricingType.Nominal => productitem.NettCost,
                                        PricingType.Preferred =>
                                            supplierprices?.GetValueOrDefault(product.Product.ID)
                                                ?.FirstOrDefault(x => x.Supplier.ID == productitem.Supplier.Supplier.ID)
                                                ?.CostPrice ?? productitem.NettCost,
                                        PricingType.Lowest =>
                                            supplierprices?.GetValueOrDefault(product.Product.ID)?.Min(x => x.CostPrice) ??
                                            productitem.NettCost,
                                        _ => throw new InvalidEnumException<PricingType>(type),
                                    }) * (1 + instance.Charge.Markup / 100) * multiplier,
                                    _ => throw new InvalidEnumException<ProductPriceType>(instance.Charge.PriceType),
                                };
                            }
                            else
                            {
                                // Example: nett 40, mark-up 50 and factor 1 give 40 * 150 / 100 =
                                // 60.
                                product.Cost = (productitem?.NettCost ?? product.Cost) * (((productitem?.DefaultMarkUp ?? product.Product.DefaultMarkUp) + 100) / 100) * multiplier;
                            }
                        }

                        progress.Report("Saving Changes");

                        // Only items whose values actually changed are saved. A rerun with
                        // unchanged prices writes nothing and leaves bResult false.
                        if (items.Any(x => x.IsChanged()))
                        {
                            Client.Save(items.Where(x => x.IsChanged()), "Updated Costs");

                            bResult = true;
                        }
                    }

                    // Activity lines are queried by master ID and the Activity line type rather
                    // than read from this grid, so kit header activities are never repriced.
                    var activities = Client.Query(
                            FilterBuilder
                                .IsEqualTo(
                                    FilterBuilder
                                        .IsEqualTo(
                                            Filter<QuoteCostSheetActivity>.Where(x => x.CostSheet.ID),
                                            Master.ID
                                        )
                                        .And(x => x.Type),
                                    QuoteCostSheetActivityLineType.Activity
                                ),
                            Columns.Required<QuoteCostSheetActivity>()
                                .Add(x => x.ID)
                                .Add(x => x.Activity.ID)
                                .Add(x => x.ExTax)
                                .Add(x => x.Duration)
                        )
                        .ToArray<QuoteCostSheetActivity>();

                    if (activities.Length > 0)
                    {
                        progress.Report("Loading Labour");

                        // Loads charges for this customer and for the empty customer ID. The
                        // empty-customer entries act as the default when the customer has no entry
                        // of its own.
                        var instances = Client.Query(
                                FilterBuilder.InList(
                                    Filter<CustomerActivitySummary>.Where(x => x.Customer.ID),
                                    new Guid[] { Quote.Customer.ID, Guid.Empty }
                                ),
                                Columns.None<CustomerActivitySummary>()
                                    .Add(x => x.Customer.ID)
                                    .Add(x => x.Activity.ID)
                                    .Add(x => x.Charge.Chargeable)
                                    .Add(x => x.Charge.ChargePeriod)
                                    .Add(x => x.Charge.ChargeRate)
                                    .Add(x => x.Charge.FixedCharge)
                                    .Add(x => x.Charge.MinimumCharge)
                            )
                            .ToObjects<CustomerActivitySummary>()
                            .GroupByDictionary(x => (x.Customer.ID, x.Activity.ID));

                        foreach (var act in activities)
                        {
                            // Lookup order: the customer's own summary, then the empty-customer
                            // default, then a new blank summary whose Chargeable value decides the
                            // branch below.
                            var instance = instances.GetValueOrDefault((Quote.Customer.ID, act.Activity.ID))?.FirstOrDefault() ?? instances.GetValueOrDefault((Guid.Empty, act.Activity.ID))?.FirstOrDefault() ?? new CustomerActivitySummary();

                            if (instance.Charge.Chargeable)
                            {
                                // Uses the same charge formula as SetupCostSheet, with a zero
                                // period treated as one hour.
                                var period = !instance.Charge.ChargePeriod.Equals(TimeSpan.Zero) ? instance.Charge.ChargePeriod : TimeSpan.FromHours(1);
                                var duration = act.Duration.Ceiling(period);
                                var perhour = instance.Charge.ChargeRate / period.TotalHours;

                                var charge = Math.Max(
                                                 instance.Charge.FixedCharge +
                                                 duration.TotalHours * perhour,
                                                 instance.Charge.MinimumCharge
                                             );
                                act.ExTax = charge;
                            }
                            else
                            {
                                // Non-chargeable activities are set to zero, so an activity that
                                // is no longer chargeable loses its old price.
                                act.ExTax = 0;
                            }
                        }

                        progress.Report("Saving Changes");

                        if (activities.Any(x => x.IsChanged()))
                        {
                            Client.Save(activities.Where(x => x.IsChanged()), "Updated Costs");

                            bResult = true;
                        }
                    }
                });

                // Shown after the modal progress finishes, whether or not anything changed.
                MessageWindow.ShowMessage("All Done", "Success");
            }

            if (bResult)
                DoChanged();


            return true;
        }

        /// <summary>
        /// Every load is limited to the current master, so with no master the None filter gives an
        /// empty grid.
        /// </summary>
        protected override void Reload(Filters<QuoteCostSheetItem> criteria, Columns<QuoteCostSheetItem> columns, ref SortOrder<QuoteCostSheetItem> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            criteria.Add(MasterDetailFilter);
            
            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// Creating items needs a saved master, so that each new item has a cost sheet to belong
        /// to.
        /// </summary>
        protected override bool CanCreateItems()
        {
            return base.CanCreateItems() && (Master?.ID ?? Guid.Empty) != Guid.Empty;
            
        }

        /// <summary>
        /// Stamps the master's ID on the new item and synchronises its cost sheet link. With no
        /// master, a blank QuoteCostSheet is used and the ID is Guid.Empty.
        /// </summary>
        public override QuoteCostSheetItem CreateItem()
        {
            var item = base.CreateItem();
            
            item.CostSheet.ID = Master?.ID ?? Guid.Empty;
            item.CostSheet.Synchronise(Master ?? new());
            
            return item;
        }


        /// <summary>
        /// Deleting a kit header also deletes every product row in Data with the same Kit.ID. The
        /// HashSet removes duplicates when a kit and some of its products are both selected, so
        /// each row reaches the base delete once.
        /// </summary>
        public override void DeleteItems(params CoreRow[] rows)
        {
            var grouprows = new HashSet<CoreRow>();
            // Product rows are grouped by kit ID across all loaded rows, so children outside the
            // selection are also found.
            var parentGroup = Data.Rows
                .Where(x => x.Get<QuoteCostSheetItem, QuoteCostSheetItemLineType>(x => x.Type) == QuoteCostSheetItemLineType.Product)
                .GroupByDictionary(x=> x.Get<QuoteCostSheetItem, Guid>(x => x.Kit.ID));
            
            foreach (var row in rows)
            {
                grouprows.Add(row);
                if (row.Get<QuoteCostSheetItem, QuoteCostSheetItemLineType>(x => x.Type) ==
                    QuoteCostSheetItemLineType.Kit)
                {
                    if (parentGroup.TryGetValue(row.Get<QuoteCostSheetItem, Guid>(x => x.Kit.ID), out var rs))
                    {
                        foreach (var r in rs)
                        {
                            grouprows.Add(r);
                        }
                    }
                }
            }
            base.DeleteItems(grouprows.ToArray());
        }

        /// <summary>
        /// Swaps in the tree component that nests products under their kit headers.
        /// </summary>
        protected override IDynamicGridUIComponent CreateUIComponent()
        {
            return new UIComponent(this)
            {
                Parent = this,
            };
        }

        /// <summary>
        /// A tree view for cost sheet children. A header row's key is its Kit.ID, and each child's
        /// parent is that same Kit.ID, so products appear under their kit. Subclasses decide what
        /// counts as a header. Drops assign Kit.ID to non-header items and save them before the
        /// rows are moved.
        /// </summary>
        public abstract class UIComponent<T> : DynamicGridTreeUIComponent<T, Guid> where T : BaseObject, IQuoteCostSheetChild, new()
        {
            
            private DynamicGrid<T> Grid;
            
            
            protected abstract bool IsHeader(CoreRow row);
            protected abstract bool IsHeader(T item);

            public UIComponent(DynamicGrid<T> grid)
            {
                // A header's key is its Kit.ID and any other row's key is its own ID. A
                // non-header's parent is its Kit.ID, and headers get Guid.Empty as the root. The
                // last callback sets Kit.ID on a non-header item only when some loaded row already
                // has that kit ID.
                Init(row => IsHeader(row) ? row.Get<T, Guid>(x => x.Kit.ID) : row.Get<T, Guid>(x => x.ID), row => !IsHeader(row) ? row.Get<T, Guid>(x => x.Kit.ID) : Guid.Empty, Guid.Empty, (item, id) =>
                {
                    if (!IsHeader(item) && grid.Data.Rows.Any(x=> x.Get<T, Guid>(x=> x.Kit.ID) == id))
                        item.Kit.ID = id;
                });
                Grid = grid;
                // The menu is cleared each time it opens, so the tree adds no menu items of its
                // own.
                OnContextMenuOpening += UIComponent_OnContextMenuOpening;
            }

            private void UIComponent_OnContextMenuOpening(CoreTreeNode<Guid> node, ContextMenu menu)
            {
                menu.Items.Clear();
            }

            /// <summary>
            /// Dropping onto a header that has children redirects to dropping above its first
            /// child. Dropping onto an empty header assigns the kit and updates the rows in place.
            /// Dropping onto a product takes that product's kit and moves the rows just below it.
            /// Dropping above a header joins the end of the previous kit, and dropping above a
            /// product moves the rows before it.
            /// </summary>
            protected override void DropRows(Syncfusion.UI.Xaml.Grid.DropPosition position,
                CoreTreeNode<Guid> targetNode, CoreRow[] rows)
            {
                if (position == Syncfusion.UI.Xaml.Grid.DropPosition.DropAsChild)
                {
                    
                    if (IsHeader(targetNode.Row))
                    {
                        var child = targetNode.Children.FirstOrDefault();
                        if (child != null)
                        {
                            DropRows(Syncfusion.UI.Xaml.Grid.DropPosition.DropAbove, child, rows);
                        }
                        else
                        {
                            // An empty kit has no child position to move to, so the rows are
                            // updated where they are instead of being moved.
                            var kitid = targetNode.Row.Get<T, Guid>(x => x.Kit.ID);
                            var items = Grid.LoadItems(rows);
                            foreach (var item in items)
                            {
                                if (!IsHeader(item))
                                {
                                    item.Kit.ID = kitid;
                                }
                            }
                            
                            // In this branch every loaded item is saved, not only the changed
                            // ones.
                            Grid.SaveItems(items);
                            Grid.UpdateRows(rows, items);
                            Parent.InvalidateGrid();
                        }
                    }
                    else
                    {
                        var kitid = targetNode.Row.Get<T, Guid>(x => x.Kit.ID);
                        var items = Grid.LoadItems(rows);
                        foreach (var item in items)
                        {
                            if (!IsHeader(item))
                            {
                                item.Kit.ID = kitid;
                            }
                        }
                        
                        // Only items whose kit actually changed are saved.
                        Grid.SaveItems(items.Where(x=> x.IsChanged()));
                        // Index + 1 places the rows directly after the target product.
                        Parent.MoveRows(rows, targetNode.Row.Index+1);
                    }
                }
                else if (position == Syncfusion.UI.Xaml.Grid.DropPosition.DropAbove)
                {
                    if (IsHeader(targetNode.Row))
                    {
                        // Walks the top-level nodes to find the one just before the target header.
                        // If the target is the first node, parent stays null and the drop is
                        // ignored.
                        CoreTreeNode<Guid> parent = null;
                        foreach (var node in Nodes.Nodes)
                        {
                            if (node == targetNode) break;
                            parent = node;
                        }

                        if (parent == null) return;

                        // Dropping above a header joins the end of the previous kit: as a child of
                        // its last product, or into the kit itself when it is empty.
                        var child = parent.Children.LastOrDefault();
                        if (child != null)
                        {
                            DropRows(Syncfusion.UI.Xaml.Grid.DropPosition.DropAsChild, child, rows);
                        }
                        else
                        {
                            DropRows(Syncfusion.UI.Xaml.Grid.DropPosition.DropAsChild, parent, rows);
                        }
                    }
                    else
                    {
                        var kitid = targetNode.Row.Get<T, Guid>(x => x.Kit.ID);
                        var items = Grid.LoadItems(rows);
                        foreach (var item in items)
                        {
                            if (!IsHeader(item))
                            {
                                item.Kit.ID = kitid;
                            }
                        }
                        
                        Grid.SaveItems(items.Where(x=> x.IsChanged()));
                        
                        // No + 1 here, so the rows go at the target's index, which is above it.
                        Parent.MoveRows(rows, targetNode.Row.Index);
                    }

                }
            }

            /// <summary>
            /// Child drops reuse the as-child handling in DropRows.
            /// </summary>
            protected override void DropRowsAsChildren(CoreTreeNode<Guid> targetNode, CoreRow[] rows)
            {
                DropRows(Syncfusion.UI.Xaml.Grid.DropPosition.DropAsChild, targetNode, rows);
            }

            /// <summary>
            /// Header rows get a silver background, black text and semi-bold weight, and other rows
            /// keep the base styling.
            /// </summary>
            protected override System.Windows.Media.Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                if (IsHeader(row))
                    return WPFUtils.ToBrush(System.Windows.Media.Colors.Silver);
                else
                    return base.GetCellBackground(row, column);
            }

            protected override System.Windows.Media.Brush GetCellForeground(CoreRow row, DynamicColumnBase column)
            {
                if (IsHeader(row))
                    return WPFUtils.ToBrush(System.Windows.Media.Colors.Black);
                else
                    return base.GetCellForeground(row, column);
            }

            protected override FontWeight? GetCellFontWeight(CoreRow row, DynamicColumnBase column)
            {
                if (IsHeader(row))
                    return FontWeights.DemiBold;
                else
                    return base.GetCellFontWeight(row, column);
            }
        }

        /// <summary>
        /// The concrete tree component for cost sheet items, in which Kit-type lines are the
        /// headers.
        /// </summary>
        private class UIComponent : UIComponent<QuoteCostSheetItem>
        {
            public UIComponent(QuoteCostSheetItemGrid grid) : base(grid)
            {
                
            }

            /// <summary>
            /// The row form and the object form must agree, because Init uses the row form while
            /// drop handling uses the object form.
            /// </summary>
            protected override bool IsHeader(CoreRow row)
            {
                return row.Get<QuoteCostSheetItem, QuoteCostSheetItemLineType>(x => x.Type) == QuoteCostSheetItemLineType.Kit;
            }
            
            protected override bool IsHeader(QuoteCostSheetItem item)
            {
                return item.Type == QuoteCostSheetItemLineType.Kit;
            }
        }

    }
    
    
}
