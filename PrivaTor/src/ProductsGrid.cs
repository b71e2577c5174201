/*
 * Loads, edits and validates products in a grid, with filtering, column selection, multi-select
 * and a record count turned on. Reload can restrict rows to a set of groups and always sorts by
 * product code. While the editor is open, EditorValueChanged keeps BaseCost, ComponentCost and
 * NettCost consistent as pricing fields change, and writes each change into the dictionary it
 * returns. The ComponentCost Edit button opens a cached ProductComponentGrid whose total becomes
 * the component cost. SaveItem then hands the saved product to that same cached grid.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Controls;

namespace PrivaTor
{
    internal class ProductsGrid : DynamicDataGrid<Product>
    {
        /// <summary>
        /// When not null, Reload keeps only products whose Group.ID is in this array; null applies
        /// no group filter.
        /// </summary>
        public Guid[] Groups { get; set; }
        private readonly Column<Product> DefaultInstanceColumn = new Column<Product>(x => x.DefaultInstance.ID);

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.FilterRows = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
            options.RecordCount = true;
        }

        private System.Windows.Controls.MenuItem CreateMenu(string caption, System.Windows.RoutedEventHandler click)
        {
            var menu = new System.Windows.Controls.MenuItem();
            menu.Header = caption;
            menu.Click += click;
            return menu;
        }

        /// <summary>
        /// Shows the GL code editors only to users with CanChangeProductGLCodes and hides them
        /// otherwise. Gives the ComponentCost editor an Edit button only when exactly one product
        /// is being edited. Each ComponentCost customisation clears the cached component grid, so
        /// the next Edit click builds a new one.
        /// </summary>
        private void CustomiseEditor(IDynamicEditorForm sender, Product[] items, DynamicGridColumn column, BaseEditor editor)
        {
            if (column.ColumnName.Equals("ComponentCost"))
                _priceComponentGrid = null;
            if (column.ColumnName.Equals("PurchaseGL.ID") || column.ColumnName.Equals("SellGL.ID"))
            {
                editor.Editable = Security.IsAllowed<CanChangeProductGLCodes>() ? Editable.Enabled : Editable.Hidden;
            }
            else if (column.ColumnName.Equals("BaseCost"))
            {
                // The ?? binds tighter than ?:, so a null or empty item list counts as false and
                // leaves the editor enabled; only the first item's flag is read.
                editor.Editable = items?.FirstOrDefault()?.UseDefaultSupplierPricing ?? false ? Editable.Disabled : Editable.Enabled;
            }
            else if (column.ColumnName.Equals("ComponentCost") && editor is CurrencyEditor && items != null && items.Length == 1)
            {
                _priceComponentGrid = null;

                var customized = editor as CurrencyEditor;

                customized.Buttons = new[]
                {
                    new EditorButton(items[0], "Edit", 50, EditComponentsClick, true)
                };

                customized.Editable = (items[0].PricingStrategy == ProductPricingStrategy.NoWIP) ? Editable.Disabled : Editable.Enabled;

            }
        }

        protected override Dictionary<string, object> EditorValueChanged(IDynamicEditorForm editor, Product[] items, string name, object value)
        {
            var result = base.EditorValueChanged(editor, items, name, value);

            if (string.Equals(name, "PricingStrategy"))
            {
                var strategy = (ProductPricingStrategy)value;
                // Distinct keeps first-seen order, so this reads the first item's
                // UseDefaultSupplierPricing; an empty list gives false and leaves BaseCost
                // enabled.
                editor.FindEditor("BaseCost").IsEnabled = !items.Select(x => x.UseDefaultSupplierPricing).Distinct().FirstOrDefault();
                editor.FindEditor("ComponentCost").IsEnabled = strategy != ProductPricingStrategy.NoWIP;

                if (strategy == ProductPricingStrategy.NoWIP)
                {
                    // Under NoWIP each item's ComponentCost is set to zero and its NettCost is
                    // recomputed.
                    foreach (var item in items)
                    {
                        DynamicGridUtils.UpdateEditorValue(new[] { item }, "ComponentCost", 0.0F, result);
                        var cost = Product.CalculateNettCost(strategy, item.BaseCost, item.ComponentCost);
                        DynamicGridUtils.UpdateEditorValue(new[] { item }, "NettCost", cost, result);
                    }
                }
            }
            else if (string.Equals(name, "Supplier.ID"))
            {
                // Supplier cost prices are pulled in only when the first item uses default
                // supplier pricing.
                if (items.Select(x => x.UseDefaultSupplierPricing).Distinct().FirstOrDefault())
                {
                    var ids = items.Select(x => x.Supplier.ID).ToArray();

                    // Fetches only ID and CostPrice for SupplierProduct rows whose ID matches any
                    // item's Supplier.ID.
                    var suppliers = new Client<SupplierProduct>().Query(
                        FilterBuilder.InList<SupplierProduct, Guid>(Filter<SupplierProduct>.Where(x => x.ID), ids), Columns.None<SupplierProduct>().Add(x => x.ID, x => x.CostPrice), null, null).Rows.Select(x => x.ToObject<SupplierProduct>());

                    foreach (var item in items)
                    {
                        var supplier = suppliers.FirstOrDefault(x => x.ID.Equals(item.Supplier.ID));
                        // A supplier with no matching row sets BaseCost to 0 rather than keeping
                        // the old value.
                        DynamicGridUtils.UpdateEditorValue(new[] { item }, "BaseCost", supplier?.CostPrice ?? 0.0, result);
                        var cost = Product.CalculateNettCost(item.PricingStrategy, supplier?.CostPrice ?? 0.0, item.ComponentCost);
                        DynamicGridUtils.UpdateEditorValue(new[] { item }, "NettCost", cost, result);
                    }
                }
            }
            else if (string.Equals(name, "UseDefaultSupplierPricing"))
            {
                if (object.Equals(value, true))
                {
                    var ids = items.Select(x => x.Supplier.ID).ToArray();

                    var suppliers = new Client<SupplierProduct>().Query(
                        FilterBuilder.InList<SupplierProduct, Guid>(Filter<SupplierProduct>.Where(x => x.ID), ids), Columns.None<SupplierProduct>().Add(x => x.ID, x => x.CostPrice), null, null).Rows;

                    // Only items whose supplier ID matches a returned row are updated, so items
                    // without a match keep their current BaseCost.
                    foreach (var row in suppliers)
                    {
                        var item = items.FirstOrDefault(x => x.Supplier.ID.Equals(row.Get<SupplierProduct, Guid>(c => c.ID, true)));
                        if (item != null)
                        {
                            DynamicGridUtils.UpdateEditorValue(new[] { item }, "BaseCost", row.Get<SupplierProduct, double>(c => c.CostPrice, true), result);
                            var cost = Product.CalculateNettCost(item.PricingStrategy, row.Get<SupplierProduct, double>(c => c.CostPrice, true), item.ComponentCost);
                            DynamicGridUtils.UpdateEditorValue(new[] { item }, "NettCost", cost, result);
                        }
                    }
                }
                // BaseCost stays locked for as long as default supplier pricing is on.
                editor.FindEditor("BaseCost").IsEnabled = !object.Equals(value, true);
            }
            else if (string.Equals(name, "BaseCost"))
            {
                foreach (var item in items)
                {
                    var component = Product.CalculateNettCost(item.PricingStrategy, item.BaseCost, item.ComponentCost);
                    // Cost adds nothing, Markup adds ComponentCost and any other strategy
                    // subtracts it. With BaseCost 100 and ComponentCost 20, Markup gives a
                    // NettCost of 120, another non-Cost strategy gives 80, and Cost gives 100.
                    var markup = (item.PricingStrategy == ProductPricingStrategy.Cost ? 0 :
                        (item.PricingStrategy == ProductPricingStrategy.Markup ? item.ComponentCost : (-item.ComponentCost)));
                    DynamicGridUtils.UpdateEditorValue(new[] { item }, "NettCost", item.BaseCost + markup, result);
                }
            }
            else if (string.Equals(name, "ComponentCost"))
            {
                foreach (var item in items)
                {
                    // Uses the incoming value, not item.ComponentCost, as the component amount.
                    var cost = Product.CalculateNettCost(item.PricingStrategy, item.BaseCost, (double)value);

                    // Under the Cost strategy NettCost is left unchanged.
                    if (item.PricingStrategy != ProductPricingStrategy.Cost)
                    {
                        DynamicGridUtils.UpdateEditorValue(new[] { item }, "NettCost", cost, result);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Kept between Edit clicks and used by SaveItem; reset to null whenever the ComponentCost
        /// editor is customised.
        /// </summary>
        private ProductComponentGrid _priceComponentGrid;
        private List<ProductPriceComponent> pricecomponents;

        /// <summary>
        /// Builds the component grid on first use from the editor host's items, shows it modally,
        /// then writes the component total back into the currency editor.
        /// </summary>
        private void EditComponentsClick(object editor, object item)
        {

            if (!(item is Product)) return;

            var editorcontrol = (CurrencyEditorControl)editor;

            if(_priceComponentGrid == null)
            {
                var items = editorcontrol.Host.GetItems();

                // With more than one item no grid is created, so no window opens.
                if (items.Length == 1 )
                {
                    _priceComponentGrid = new ProductComponentGrid();
                    _priceComponentGrid.EditorGrid = editorcontrol.Host as DynamicEditorGrid;
                    _priceComponentGrid.Load(items[0], null);
                }
            }
            if(_priceComponentGrid != null)
            {
                var window = DynamicGridUtils.CreateGridWindow("Product Pricing", _priceComponentGrid, false, null);
                window.ShowDialog();
                // The total is the sum of quantity times each component's NettCost. For example, 2
                // × 5 plus 1 × 3 gives 13.
                editorcontrol.Value = _priceComponentGrid.Items.Sum(x => x.Quantity * x.Component.NettCost);
            }
        }

        protected override void Reload(Filters<Product> criteria, Columns<Product> columns, ref SortOrder<Product> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            if (Groups != null)
            {
                // Adds the group restriction to the caller's criteria before the base load runs.
                criteria.Add(FilterBuilder.InList<Product, Guid>(Filter<Product>.Where(x => x.Group.ID), Groups));
            }

            // Replaces any sort order the caller passed in.
            sort = new SortOrder<Product>(x => x.Code);

            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override void SaveItem(Product item)
        {
            base.SaveItem(item);

            // Does nothing unless a component grid was opened for this edit.
            _priceComponentGrid?.AfterSave(item);
        }

        protected override void DoValidate(Product[] items, List<string> errors)
        {
            base.DoValidate(items, errors);
            
            // Adds a single message for the whole batch, however many items have an empty
            // UnitOfMeasure ID.
            if (items.Any(x => x.UnitOfMeasure.ID == Guid.Empty))
                errors.Add("Unit of Measure may not be blank!");
        }


    }

    /// <summary>
    /// Global configuration setting with a page size that defaults to 5000.
    /// </summary>
    public class ProductsGlobalSettings : BaseObject, ObmeLor.Configuration.IGlobalConfigurationSettings
    {
        public int PageSize { get; set; } = 5000;
    }
}
