/*
 * Shows and edits the supplier products of the supplier set through the Supplier property. Every
 * reload filters rows to that supplier's ID and can narrow them further by two three-state
 * toggles, one for whether a product link is valid and one for expiry. Selecting exactly one row
 * shows buttons to create, link or edit the related Product, and these open a shared ProductsGrid
 * or a product picker and then save the row. A row's discount group type decides which of the
 * trade price and discount editors are enabled, and the nested UI component greys and italicises
 * the matching cells.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using PRS.Shared;

namespace PrivaTor
{
    internal class SupplierProductGrid : DynamicDataGrid<SupplierProduct>, ISupplierGrid, IDefaultGrid
    {
        /// <summary>
        /// Created lazily by CreateProduct or EditProduct and then reused. Because it is static,
        /// every instance of this grid shares it.
        /// </summary>
        private static ProductsGrid pg;

        private readonly Button ActiveButton;

        /// <summary>
        /// Three-state expiry filter read by Reload: null applies no filter, true keeps only active
        /// rows and false keeps only expired ones.
        /// </summary>
        private bool? bActive;

        /// <summary>
        /// Three-state link filter read by Reload: null applies no filter, true keeps only rows
        /// with a valid Product link and false keeps only the rest.
        /// </summary>
        private bool? bLinked;

        private readonly Button CreateProductButton;

        private readonly Button EditProductButton;

        private Button LinkedButton;

        private readonly Button LinkProductButton;

        private Supplier _supplier;

        /// <summary>
        /// Built once by CreateUIComponent and returned on every later call.
        /// </summary>
        private UIComponent _uicomponent;

        /// <summary>
        /// Icon that URLImage returns for rows with a non-blank URL.
        /// </summary>
        private readonly ImageSource url = Lucide.link;

        public SupplierProductGrid()
        {
            ColumnsTag = "SupplierProduct";
            HiddenColumns.Add(x => x.URL);

            // The URL column stays hidden, and its value drives this left-hand icon column
            // instead; clicking the icon opens the URL.
            ActionColumns.Add(new DynamicImageColumn(URLImage, URLAction)
            {
                Position = DynamicActionColumnPosition.Left
            });

            // The label texts match the null state of bLinked and bActive, and the toggle handlers
            // rewrite them.
            LinkedButton = AddButton("Linked + Unlinked", null, ToggleLinked);
            ActiveButton = AddButton("Active + Expired", null, ToggleActive);
            // Adds a right margin of 10 after the second toggle button.
            ActiveButton.Margin = new Thickness(ActiveButton.Margin.Left, ActiveButton.Margin.Top, 10, ActiveButton.Margin.Bottom);

            CreateProductButton = AddButton("Create Product", Lucide.plus_square, CreateProduct);
            // The three product buttons start collapsed, and SelectItems shows them depending on
            // the selected rows.
            CreateProductButton.Visibility = Visibility.Collapsed;

            LinkProductButton = AddButton("Link Product", Lucide.link, LinkProduct);
            LinkProductButton.Visibility = Visibility.Collapsed;

            EditProductButton = AddButton("Edit Product", Lucide.boxes, EditProduct);
            EditProductButton.Visibility = Visibility.Collapsed;

            HiddenColumns.Add(x => x.Product.ID);
            HiddenColumns.Add(x => x.SupplierCode);
            HiddenColumns.Add(x => x.SupplierDescription);
            HiddenColumns.Add(x => x.TaxCode.ID);
            HiddenColumns.Add(x => x.CostPrice);
            HiddenColumns.Add(x => x.DiscountGroup.ID);
            HiddenColumns.Add(x => x.DiscountGroup.Type);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.SelectColumns = true;
            options.MultiSelect = true;
            options.FilterRows = true;
            options.RecordCount = true;
        }

        public Supplier Supplier
        {
            get { return _supplier; }
            set
            {
                _supplier = value;

                // Setting a new supplier reloads the grid, because Reload filters on this
                // supplier's ID.
                Refresh(true);
            }
        }

        public override DynamicGridColumns GenerateColumns()
        {
            var result = new DynamicGridColumns<SupplierProduct>();

            result.Add(x => x.Product.Code, 200);
            result.Add(x => x.Product.Name);
            result.Add(x => x.Style.Code, 150);
            result.Add(x => x.Dimensions.UnitSize, 100, "", "", Alignment.Right);
            result.Add(x => x.SupplierCategory, 150);

            result.Add(x => x.DiscountGroup.Code, 100, "Group", "", Alignment.Right);

            result.Add(x => x.TradePrice, 80, "Trade Price", "C2", Alignment.Right);
            result.Add(x => x.Discount, 70, "Discount", "C2", Alignment.Right);
            result.Add(x => x.CostPrice, 80, "Cost Price", "C2", Alignment.Right);

            return result;
        }

        protected override IDynamicGridUIComponent CreateUIComponent()
        {
            if (_uicomponent == null)
            {
                _uicomponent = new UIComponent { Parent = this };
            }

            return _uicomponent;
        }

        /// <summary>
        /// Steps the value one place around the cycle null, true, false, null. Each toggle button
        /// click therefore moves through both filter states and back to no filter.
        /// </summary>
        private void ToggleBoolean(ref bool? value)
        {
            // value = null -> true -> false
            // value = true -> false -> null
            // value = false -> null -> true

            if (value.HasValue)
            {
                if (value.Value)
                {
                    value = false;
                }
                else
                {
                    value = null;
                }
            }
            else
            {
                value = true;
            }
        }

        private bool ToggleLinked(Button sender, CoreRow[] row)
        {
            ToggleBoolean(ref bLinked);
            // The label names the state now in force, for example a first click sets true and
            // shows "Linked Only". The new filter applies on the next reload.
            UpdateButton(sender, null, bLinked.HasValue ? bLinked.Value ? "Linked Only" : "Unlinked Only" : "Linked + Unlinked");

            return true;
        }

        private bool ToggleActive(Button sender, CoreRow[] row)
        {
            ToggleBoolean(ref bActive);
            UpdateButton(sender, null, bActive.HasValue ? bActive.Value ? "Active Only" : "Expired Only" : "Active + Expired");

            return true;
        }

        /// <summary>
        /// Needs exactly one selected row. It builds a new Product from the row's supplier code,
        /// description, cost price and tax code, and opens it in the shared ProductsGrid. It links
        /// and saves the row only if that editor returns true.
        /// </summary>
        private bool CreateProduct(Button sender, CoreRow[] arg2)
        {
            if (arg2 == null || arg2.Length != 1)
            {
                return false;
            }

            var row = arg2.First().ToObject<SupplierProduct>();

            pg ??= new ProductsGrid();

            Product create = new()
            {
                Code = row.SupplierCode,
                Name = row.SupplierDescription,
                Supplier = { ID = row.ID },
                UseDefaultSupplierPricing = true,
                PricingStrategy = ProductPricingStrategy.CostPercentageOnAverageCost,
                BaseCost = row.CostPrice,
                NettCost = row.CostPrice,
                TaxCode = { ID = row.TaxCode.ID }
            };

            if (pg.EditItems(new[] { create }))
            {
                // The new product's ID is read back after EditItems, so the row is linked to the
                // product that was just saved.
                row.Product.ID = create.ID;
                new Client<SupplierProduct>().Save(row);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Needs exactly one selected row. It opens a Product picker and, if the dialog returns
        /// true, points the row's Product at the chosen ID and saves the row.
        /// </summary>
        private bool LinkProduct(Button arg1, CoreRow[] arg2)
        {
            if (arg2 == null || arg2.Length != 1)
            {
                return false;
            }

            var selector = new PopupList(typeof(Product), Guid.Empty, []);

            if (selector.ShowDialog() == true)
            {
                var row = arg2.First().ToObject<SupplierProduct>();
                row.Product.ID = selector.ID;

                new Client<SupplierProduct>().Save(row);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Loads the Product whose ID matches the selected row's Product.ID and opens it in the
        /// shared ProductsGrid. It returns false when no product is found or the selection is not a
        /// single row.
        /// </summary>
        private bool EditProduct(Button sender, CoreRow[] arg2)
        {
            if (arg2 == null || arg2.Length != 1)
            {
                return false;
            }

            var products = new Client<Product>().Load(Filter<Product>.Where(x => x.ID).IsEqualTo(arg2.First().Get((SupplierProduct x) => x.Product.ID)));

            Product product = products.FirstOrDefault();

            if (product != null)
            {
                pg ??= new ProductsGrid();

                return pg.EditItems(new[] { product });
            }

            return false;
        }

        private bool URLAction(CoreRow arg)
        {
            if (arg == null)
            {
                return false;
            }

            var url = arg.Get((Product x) => x.URL);

            if (!string.IsNullOrWhiteSpace(url))
            {
                // UseShellExecute hands the URL to the shell, so it opens in the system's default
                // handler rather than running as an executable path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }

            // Returns false whether or not a URL was opened.
            return false;
        }

        /// <summary>
        /// Returns the link icon only when the row's URL is non-blank. Otherwise it returns null,
        /// and the cell shows no image.
        /// </summary>
        private ImageSource URLImage(CoreRow arg)
        {
            if (arg != null)
            {
                var url = arg.Get((Product x) => x.URL);

                if (!string.IsNullOrWhiteSpace(url))
                {
                    return this.url;
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// Adds the toggle filters and the supplier filter to the criteria before the base load
        /// runs.
        /// </summary>
        protected override void Reload(Filters<SupplierProduct> criteria, Columns<SupplierProduct> columns, ref SortOrder<SupplierProduct> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            if (bLinked.HasValue)
            {
                if (bLinked.Value)
                {
                    criteria.Add(CoreUtils.LinkValid(Filter<SupplierProduct>.Where(x => x.Product)));
                }
                else
                {
                    criteria.Add(CoreUtils.NotLinkValid(Filter<SupplierProduct>.Where(x => x.Product)));
                }
            }

            if (bActive.HasValue)
            {
                if (bActive.Value)
                {
                    // An Expired value of DateTime.MinValue marks an active row, and any other
                    // value counts as expired.
                    criteria.Add(FilterBuilder.IsEqualTo(Filter<SupplierProduct>.Where(x => x.Expired), DateTime.MinValue));
                }
                else
                {
                    criteria.Add(FilterBuilder.IsNotEqualTo(Filter<SupplierProduct>.Where(x => x.Expired), DateTime.MinValue));
                }
            }

            // With no supplier set, the filter compares Supplier.ID with CoreUtils.FullGuid
            // instead of leaving it out, so the supplier condition is always applied.
            criteria.Add(FilterBuilder.IsEqualTo(Filter<SupplierProduct>.Where(x => x.Supplier.ID), Supplier?.ID ?? CoreUtils.FullGuid));

            base.Reload(criteria, columns, ref sort, token, (o, e) =>
            {
                action(o, e);
            });
        }

        public override SupplierProduct CreateItem()
        {
            var item = base.CreateItem();

            // Copies the current supplier into the new item. If none is set, an empty Supplier is
            // copied instead.
            item.Supplier.CopyFrom(Supplier ?? new Supplier());

            return item;
        }

        protected override void ConfigureColumns(DynamicGridColumns columns)
        {
            base.ConfigureColumns(columns);

            // Sets the foreign currency column's symbol from the current supplier's currency,
            // falling back to an empty string when there is no supplier. This only happens when
            // that column uses a CurrencyEditor.
            if ((columns.FirstOrDefault(x => string.Equals(x.ColumnName, nameof(SupplierProduct.ForeignCurrencyPrice)))?.Editor as CurrencyEditor) != null)
            {
                (columns.FirstOrDefault(x => string.Equals(x.ColumnName, nameof(SupplierProduct.ForeignCurrencyPrice)))?.Editor as CurrencyEditor).CurrencySymbol = Supplier?.Currency.Symbol ?? "";
            }
        }

        protected override void CustomiseEditor(IDynamicEditorForm form, SupplierProduct[] items, DynamicGridColumn column, BaseEditor editor)
        {
            base.CustomiseEditor(form, items, column, editor);

            if (column.ColumnName.Equals(nameof(SupplierProduct.ForeignCurrencyPrice)))
            {
                if (editor is CurrencyEditor ce)
                {
                    // The symbol comes from the first item only. Editing stays read-only unless
                    // every item's supplier has a currency.
                    ce.CurrencySymbol = items.FirstOrDefault()?.Supplier.Currency.Symbol ?? "";
                    ce.Editable = items.All(x => x.Supplier.Currency.ID != Guid.Empty) ? Editable.Yes : Editable.ReadOnly;
                }
            }
            else if (column.ColumnName.Equals(nameof(SupplierProduct.TradePrice)))
            {
                if (editor is CurrencyEditor ce)
                {
                    // Trade price is not editable if any item's supplier has a currency. For
                    // example, editing one foreign-currency item together with one local item
                    // locks it.
                    ce.Editable = items.Any(x => x.Supplier.Currency.ID != Guid.Empty) ? Editable.No : Editable.Yes;
                }
            }
        }

        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            BaseEditor editor = null;

            // Uses a NullEditor for the supplier link, because CreateItem already fills it from
            // the Supplier property.
            if (column.ColumnName.Equals("Supplier.ID"))
            {
                editor = new NullEditor();
            }
            else
            {
                editor = base.GetEditor(item, column);
            }

            return editor;
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Adding needs a supplier with a non-empty ID. Otherwise the user is shown a message
            // and nothing is added.
            if ((Supplier?.ID ?? Guid.Empty) == Guid.Empty)
            {
                MessageBox.Show("Please select a Supplier first!");
                return;
            }

            // Passes false to the base method whatever argument was given.
            base.DoAdd(false);
        }

        protected override void SelectItems(CoreRow[] rows)
        {
            base.SelectItems(rows);

            var single = rows != null && rows.Length == 1;
            // A row counts as linked only when exactly one row is selected and its Product link is
            // valid.
            var linked = single && rows.First().IsEntityLinkValid((SupplierProduct x) => x.Product);

            // Create and Link appear only for a single unlinked row, and Edit only for a single
            // linked row. Any other selection collapses all three.
            CreateProductButton.Visibility = single && !linked ? Visibility.Visible : Visibility.Collapsed;
            LinkProductButton.Visibility = single && !linked ? Visibility.Visible : Visibility.Collapsed;
            EditProductButton.Visibility = single && linked ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override Guid GetImportID()
        {
            return Supplier?.ID ?? Guid.Empty;
        }


        protected override void DoReconfigureEditors(DynamicEditorGrid grid, SupplierProduct[] items)
        {
            base.DoReconfigureEditors(grid, items);

            var trade = grid.FindEditor(nameof(SupplierProduct.TradePrice));
            if (trade != null)
            {
                // Trade price is enabled only if every item has no discount group or a
                // DiscountPercentage group. One item with a TradePrice group disables it, and a
                // mix of both group types disables both editors.
                trade.IsEnabled = items.All(x => x.DiscountGroup.ID == Guid.Empty || x.DiscountGroup.Type == SupplierDiscountGroupType.DiscountPercentage);
            }

            var discount = grid.FindEditor(nameof(SupplierProduct.Discount));
            if (discount != null)
            {
                discount.IsEnabled = items.All(x => x.DiscountGroup.ID == Guid.Empty || x.DiscountGroup.Type == SupplierDiscountGroupType.TradePrice);
            }
        }

        /// <summary>
        /// Styles the cells whose values depend on a discount group, using the same rules as
        /// DoReconfigureEditors for which field the group controls.
        /// </summary>
        private class UIComponent : DynamicGridGridUIComponent<SupplierProduct>
        {
            /// <summary>
            /// Returns match for a row with a discount group when the column is a DiscountGroup
            /// column, or is TradePrice under a TradePrice group, or is Discount under a
            /// DiscountPercentage group. In every other case, including rows without a group, it
            /// returns nomatch.
            /// </summary>
            static T MatchCell<T>(CoreRow row, DynamicColumnBase column, T match, T nomatch)
            {
                if (row.Get((SupplierProduct x) => x.DiscountGroup.ID) != Guid.Empty)
                {
                    if (column is DynamicGridColumn dgc)
                    {
                        if (dgc.ColumnName.StartsWith("DiscountGroup."))
                        {
                            return match;
                        }
                        else
                        {
                            var type = row.Get((SupplierProduct x) => x.DiscountGroup.Type);
                            if (type == SupplierDiscountGroupType.TradePrice)
                            {
                                if (dgc.ColumnName.Equals(nameof(SupplierProduct.TradePrice)))
                                {
                                    return match;
                                }
                            }
                            else if (type == SupplierDiscountGroupType.DiscountPercentage)
                            {
                                if (dgc.ColumnName.Equals(nameof(SupplierProduct.Discount)))
                                {
                                    return match;
                                }
                            }
                        }
                    }
                }

                return nomatch;
            }

            protected override System.Windows.Media.Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                // Both brushes and the base value are built on every call, before MatchCell picks
                // one of them.
                return MatchCell(row, column, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray) { Opacity = 0.5 }, base.GetCellBackground(row, column));
            }

            protected override System.Windows.Media.Brush GetCellForeground(CoreRow row, DynamicColumnBase column)
            {
                return MatchCell<System.Windows.Media.Brush>(row, column, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DimGray), base.GetCellForeground(row, column));
            }

            protected override FontStyle? GetCellFontStyle(CoreRow row, DynamicColumnBase column)
            {
                // Matching cells are shown in italics, and all others keep the base font style.
                return MatchCell(row, column, FontStyles.Italic, base.GetCellFontStyle(row, column));
            }
        }
    }
}
