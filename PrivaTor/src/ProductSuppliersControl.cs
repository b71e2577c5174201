/*
 * Grid of the supplier prices (SupplierProduct rows) for the product held in the Product property.
 * Reload filters rows by that product, and CreateItem links each new row to it. The "Set Default"
 * button copies the first selected row's price onto a freshly queried product. It then finds or
 * creates a ProductInstance whose dimensions match, and saves both. Product must be assigned
 * before the grid reloads, adds, creates items or handles that button, because each of those paths
 * reads Product.ID.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System;

using ObmeLor.DynamicGrid;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using System.Linq;

using Selnoto.Classes;
using PRS.Shared;
using System.Linq.Expressions;

namespace PrivaTor
{
    internal class ProductSuppliersControl : DynamicDataGrid<SupplierProduct>, IProductControl
    {
        /// <summary>
        /// Icon for the start-positioned action column, returned only for rows with a non-blank
        /// URL.
        /// </summary>
        private readonly ImageSource url = Lucide.link;

        public ProductSuppliersControl() : base()
        {
            ColumnsTag = "ProductSupplier";

            // The URL is kept out of the visible columns and is reached through the image action
            // column instead.
            HiddenColumns.Add(e => e.URL);

            ActionColumns.Add(new DynamicImageColumn(URLImage, URLAction)
            {
                Position = DynamicActionColumnPosition.Start
            });

            // Button handled by SetDefaultClick, which receives the selected rows.
            AddEditButton("Set Default", null, SetDefaultClick);

            HiddenColumns.Add(ex => ex.TaxCode.ID);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
        }

        protected override void ConfigureColumns(DynamicGridColumns columns)
        {
            base.ConfigureColumns(columns);

            // Grid cells get a blank symbol, because the supplier's real currency symbol is only
            // applied to the edit form's editor in CustomiseEditor.
            if (columns.FirstOrDefault(x => String.Equals(x.ColumnName, "ForeignCurrencyPrice"))?.Editor is CurrencyEditor editor)
                editor.CurrencySymbol = " ";
        }

        public override DynamicGridColumns GenerateColumns()
        {
            DynamicGridColumns columns = new();
            
            columns.Add<SupplierProduct>(x => x.Supplier.Code, 120, "Supplier Code", "", Alignment.MiddleRight);
            columns.Add<SupplierProduct>(x => x.Supplier.Name, 0, "Supplier", "", Alignment.MiddleCenter);
            columns.Add<SupplierProduct>(x => x.Dimensions.UnitSize, 120, "Size", "", Alignment.MiddleRight);
            columns.Add<SupplierProduct>(x => x.Style.Code, 120, "Style", "", Alignment.MiddleRight);
            columns.Add<SupplierProduct>(x => x.Job.JobNumber, 80, "Job", "", Alignment.MiddleRight);
            columns.Add<SupplierProduct>(x => x.CostPrice, 80, "Cost Price", "C2", Alignment.MiddleRight);
            
            return columns;
        }

        public Product Product { get; set; }

        /// <summary>
        /// Only the first selected row is used when several are selected. Every path returns false.
        /// </summary>
        private bool SetDefaultClick(Button arg1, CoreRow[]? arg2)
        {
            if (Product.ID == Guid.Empty)
            {
                MessageBox.Show("Please select a Product first!");
                return false;
            }

            if(arg2 == null || !arg2.Any())
            {
                MessageBox.Show("Please select a Supplier Price first!");
                return false;
            }

            // Queries a fresh copy of the product holding the ID, ComponentCost, PricingStrategy
            // and DefaultInstance.ID fields, which the cost calculation and the default-instance
            // update below need. If no row comes back, product is null and nothing is saved.
            Product? product = new Client<Product>().Query(FilterBuilder.IsEqualTo<Product, Guid>(Filter<Product>.Where(x => x.ID), Product.ID), Columns.Required<Product>().Add(x => x.ID, x => x.ComponentCost, x => x.PricingStrategy, x => x.DefaultInstance.ID)).Rows.Select(x => x.ToObject<Product>()).FirstOrDefault();

            if (product != null)
            {
                product.Supplier.ID = arg2.First().Get<SupplierProduct, Guid>(ex => ex.ID);
                // Answering Yes sets UseDefaultSupplierPricing; answering No clears it.
                product.UseDefaultSupplierPricing = MessageBox.Show("Track future changes in Supplier Pricing?", "Track Pricing", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                product.BaseCost = arg2.First().Get<SupplierProduct, double>(x => x.CostPrice);
                // NettCost is recalculated from the product's strategy, the new base cost and the
                // queried component cost, so it stays consistent with BaseCost.
                product.NettCost = Product.CalculateNettCost(product.PricingStrategy, product.BaseCost, product.ComponentCost);
                SupplierProduct sprod = arg2.First().ToObject<SupplierProduct>();

                // Identify a default instance with exactly the right dimension
                ProductInstance? inst = Client.Query<ProductInstance>(FilterBuilder.IsEqualTo<ProductInstance, Guid>(Filter<ProductInstance>.Where(x => x.Product.ID), product.ID)
                    .And<StockDimensions>(x => x.Dimensions).DimensionEquals(sprod.Dimensions), Columns.Required<ProductInstance>().Add(x => x.ID)).ToObjects<ProductInstance>().FirstOrDefault();

                // When no instance has exactly the supplier product's dimensions, one is created
                // with those dimensions. It is saved before the product, so the product's
                // DefaultInstance can point at it.
                if(inst == null)
                {
                    // Create new instance
                    inst = new ProductInstance();
                    inst.Product.ID = product.ID;
                    inst.Dimensions.CopyFrom(sprod.Dimensions);
                    Client.Save<ProductInstance>(inst, "Created by updating default supplier on product.");
                }


                // Save to database
                product.DefaultInstance.ID = inst.ID;

                Client.Save(product, "Updated Default Supplier");

                // Reached only if both saves above return without throwing.
                DoChanged();
            }
            return false;
        }

        /// <summary>
        /// Opens the row's URL with shell execution, which hands it to the operating system's
        /// default handler, such as a browser for a web link. A blank URL or a null row does
        /// nothing.
        /// </summary>
        private bool URLAction(CoreRow? arg)
        {
            if (arg is null) return false;
            var url = arg.Get<Product, string>(x => x.URL);
            if (!String.IsNullOrWhiteSpace(url))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            return false;
        }

        /// <summary>
        /// A null row or a blank URL gives no image, so the link icon appears only where there is
        /// something to open.
        /// </summary>
        private ImageSource? URLImage(CoreRow? arg)
        {
            if (arg != null)
            {
                var url = arg.Get<Product, string>(x => x.URL);
                if (!String.IsNullOrWhiteSpace(url))
                {
                    return this.url;
                }
                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// With no product selected, the None filter makes the grid load no rows instead of every
        /// supplier product.
        /// </summary>
        protected override void Reload(Filters<SupplierProduct> criteria, Columns<SupplierProduct> columns, ref SortOrder<SupplierProduct>? sort, CancellationToken token, Action<CoreTable?, Exception?> action)
        {
            if (Product.ID == Guid.Empty)
            {
                criteria.Add(new Filter<SupplierProduct>().None());
            }
            else
            {
                criteria.Add(FilterBuilder.IsEqualTo<SupplierProduct, Guid>(Filter<SupplierProduct>.Where(x => x.Product.ID), Product.ID));
            }

            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// The product is queried for its UnitOfMeasure sub-columns only, and that unit seeds the
        /// new row's dimension unit. If the query finds no product, a new Product is used, so the
        /// unit is copied from a default object.
        /// </summary>
        public override SupplierProduct CreateItem()
        {
            SupplierProduct entity = base.CreateItem();
            entity.Product.ID = Product.ID;
            entity.Product.Synchronise(Product);
            // Get default dimensions from product;
            Product? prod = new Client<Product>().Query(FilterBuilder.IsEqualTo<Product, Guid>(Filter<Product>.Where(c => c.ID), Product.ID), Columns.None<Product>().AddSubColumns<ProductDimensionUnitLink>(x => x.UnitOfMeasure, null)).Rows.FirstOrDefault()?.ToObject<Product>() ?? new Product();
            entity.Dimensions.Unit.CopyFrom(prod.UnitOfMeasure);

            return entity;
        }

        /// <summary>
        /// The product link, already set by CreateItem, gets a NullEditor, so the form offers no
        /// editor for it.
        /// </summary>
        protected override BaseEditor? GetEditor(object item, DynamicGridColumn column)
        {
            if (column.ColumnName.Equals("Product.ID"))
                return new NullEditor();
            else
                return base.GetEditor(item, column);
        }

        protected override void CustomiseEditor(IDynamicEditorForm form, SupplierProduct[] items, DynamicGridColumn column, BaseEditor editor)
        {
            base.CustomiseEditor(form, items, column, editor);

            // The symbol comes from the first item's supplier currency. The field is Enabled only
            // when every item's supplier has a currency and is hidden otherwise; for example, two
            // items where one supplier has no currency hide it.
            if (column.ColumnName.Equals("ForeignCurrencyPrice"))
            {
                if (editor is CurrencyEditor ed)
                {
                    ed.CurrencySymbol = items.FirstOrDefault()?.Supplier.Currency.Symbol ?? "";
                    ed.Editable = items.All(x => x.Supplier.Currency.ID != Guid.Empty) ? Editable.Enabled : Editable.Hidden;
                }
            }
            else if (column.ColumnName.Equals("TradePrice"))
            {
                if (editor is CurrencyEditor ed)
                    editor.Editable = items.Any(x => x.Supplier.Currency.ID != Guid.Empty) ? Editable.Disabled : Editable.Enabled;
            }

        }

        /// <summary>
        /// Adding is refused until a product is selected. The caller's openEditorOnDirectEdit is
        /// ignored, and false is always passed on.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            if (Product.ID == Guid.Empty)
            {
                MessageBox.Show("Please select a Product first!");
                return;
            }
            base.DoAdd(false);
        }

        /// <summary>
        /// The base validation runs first, then one error is added if any item lacks a supplier,
        /// however many items do.
        /// </summary>
        protected override void DoValidate(SupplierProduct[] items, System.Collections.Generic.List<string> errors)
        {
            base.DoValidate(items, errors);

            if (items.Any(x => x.Supplier.ID == Guid.Empty))
                errors.Add("Supplier may not be blank!");
        }
    }
}
