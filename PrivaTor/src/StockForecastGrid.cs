/*
 * Lists one StockForecastItem per product, style and dimensions, with calculated right-side
 * columns for usage, general stock, job stock and the balance required. Column cells are computed
 * through LoadItem, while column filters use GetColumnCalculatedData, which reads the same item
 * fields from the row. Users mark rows in a cart column; marks are kept in SelectedForOrder by
 * group, product, style and unit size, and Order Stock turns the marked rows that pass the filters
 * into order requests. Double-clicking a calculated column opens detail grids filtered to that
 * row. The host control sets Properties, which decides the balance shown, the RequiredOnly filter
 * and the supplier filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;

using PRS.Shared;

using PRSDimensionUtils;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

public partial class StockForecastGrid : DynamicItemsListGrid<StockForecastItem>, IDataModelSource
{
    private SupplierProduct[]? _supplierProducts;
    
    /// <summary>
    /// Read by the job filter each time a detail grid defines its filter.
    /// </summary>
    public Guid[] JobIDs { get; set; } = [];
    public HashSet<Guid> SupplierIDs { get; set; } = [];

    /// <summary>
    /// The setter prunes SelectedForOrder before storing the new IDs. Example: a mark keyed by
    /// group G1 is removed when GroupIDs becomes [G2]. The value must not be null, because
    /// RemoveWhere calls Contains on it.
    /// </summary>
    public Guid[] GroupIDs
    {
        get => _groupIDs;
        set
        {
            SelectedForOrder.RemoveWhere(x => !value.Contains(x.Item1));
            _groupIDs = value;
        }
    }
    
    /// <summary>
    /// Static icons shared by all grid instances for the issue, product-instance and cart columns.
    /// </summary>
    private static readonly ImageSource? _warning = Lucide.circle_alert;
    private static readonly ImageSource? _tick = Lucide.check_circle;
    private static readonly ImageSource? _cart = Lucide.shopping_cart;
    private static readonly ImageSource? _product = Lucide.shopping_bag;
    /// <summary>
    /// Disabled until at least one row is marked for order; each change to SelectedForOrder updates
    /// it.
    /// </summary>
    private readonly Button? OrderButton;

    private DynamicGridCustomColumnsComponent<StockForecastItem>? ColumnsComponent;

    private UIComponent? _uicomponent;

    private DynamicDataGrid<ProductInstance>? _instanceGrid;

    /// <summary>
    /// Also the prefix of each detail grid's columns tag, for example
    /// "StockForecastGrid.JobStockRequired".
    /// </summary>
    private string ColumnsTag => "StockForecastGrid";

    public StockForecastProperties? Properties { get; set; }
    
    public StockForecastGlobalProperties? GlobalProperties { get; set; }

    public event EventHandler? OnPropertiesChanged;

    /// <summary>
    /// Order marks keyed by (group ID, product ID, style ID, unit size) instead of by row, so they
    /// survive a reload of the grid's rows.
    /// </summary>
    HashSet<ValueTuple<Guid, Guid, Guid, string>> SelectedForOrder = new();
    private Guid[] _groupIDs = [];
    
    public StockForecastGrid()
    {
        DimensionUtils.ResetDimensionScriptCache();
        ColumnsComponent = new DynamicGridCustomColumnsComponent<StockForecastItem>(this, ColumnsTag);
        
        // Includes the fields read from rows by RowToValueTuple, Issues_Image and FilterRecord,
        // even though they are not visible.
        HiddenColumns.Add( x => x.Product.ID);
        HiddenColumns.Add( x => x.Product.Issues);
        HiddenColumns.Add( x => x.Style.ID);
        HiddenColumns.Add( x => x.Dimensions.UnitSize);
        HiddenColumns.Add( x => x.Product.Image.ID);
        HiddenColumns.Add( x => x.Product.Image.FileName);
        HiddenColumns.Add( x => x.Product.Supplier.ID);
        HiddenColumns.Add( x => x.Product.Supplier.Supplier.ID);
        HiddenColumns.Add( x => x.Product.OrderStrategy); 
        HiddenColumns.Add( x => x.Product.Group.ID);
        HiddenColumns.Add(x => x.Required);
        HiddenColumns.Add(x => x.Optimised);      
        HiddenColumns.Add(x => x.CustomMinStock);      
        HiddenColumns.Add(x => x.UsageDays);      
        HiddenColumns.Add(x => x.MinStock);
        HiddenColumns.Add(x => x.GenStock);
        HiddenColumns.Add(x => x.GenPO);
        HiddenColumns.Add(x => x.JobBOM);
        HiddenColumns.Add(x => x.JobStock);
        HiddenColumns.Add(x => x.JobPO);

        // Left side holds the product-instance marker, the issue warning and the product image
        // preview.
        ActionColumns.Add(new DynamicImageColumn(ProductInstance_Image)
        {
            Position = DynamicActionColumnPosition.Left,
            ToolTip = ProductInstance_ToolTip
        });
        ActionColumns.Add(new DynamicImageColumn(Issues_Image)
        {
            ToolTip = Issues_Tooltip,
            Position = DynamicActionColumnPosition.Left
        });
        ActionColumns.Add(new DynamicImagePreviewColumn<StockForecastItem>(x => x.Product.Image)
        {
            Position = DynamicActionColumnPosition.Left
        });
        
        // Days, Avg. and Min. come from product instances, so only these columns get the menu for
        // editing those instances.
        var Period = CreateColumn(GetPeriod, ColumnTag.UsageDays, "Days", "");
        Period.ContextMenu = ProductInstance_Menu;

        var Usage = CreateColumn(GetAverage, ColumnTag.Usage, "Avg.", "F2");
        Usage.ContextMenu = ProductInstance_Menu;

        var Minimum = CreateColumn(GetMinimumStockLevel, ColumnTag.MinimumStockRequired, "Min.", "F2");
        Minimum.ContextMenu = ProductInstance_Menu;

        CreateColumn(GetGeneralStockLevel, ColumnTag.GeneralStockHoldings, "Hld.", "F2");

        CreateColumn(GetGeneralPurchaseOrder, ColumnTag.GeneralPurchaseOrders, "PO.", "F2");

        CreateColumn(GetBOMBalance, ColumnTag.JobStockRequired, "BOM.", "F2");

        CreateColumn(GetReservedStock, ColumnTag.JobStockHoldings, "Hld.", "F2");

        CreateColumn(GetReservedPurchaseOrder, ColumnTag.JobPurchaseOrders, "PO.", "F2");

        // No format string, because GetBalanceRequired already returns formatted text.
        CreateColumn(GetBalanceRequired, ColumnTag.BalanceRequired, "Req.", "");

        // Clicking a row toggles its order mark; clicking the header opens a Select all / Deselect
        // all menu.
        ActionColumns.Add(new DynamicImageColumn(SelectForOrder_Image, SelectForOrder_Click)
        {
            Position = DynamicActionColumnPosition.Right
        });

        OrderButton = AddButton("Order Stock", _cart, OrderStock_Click);
        OrderButton.IsEnabled = false;
    }

    /// <summary>
    /// A null row means the header, which gets a general description.
    /// </summary>
    private FrameworkElement? ProductInstance_ToolTip(DynamicActionColumn column, CoreRow? row)
    {
        if (row is null)
        {
            return column.TextToolTip("Does each line match a product instance?");
        }

        if (LoadItem(row).IsProductInstance)
        {
            return column.TextToolTip("This line matches a product instance.");
        }
        else
        {
            return column.TextToolTip("This line does not match a product instance.");
        }
    }

    /// <summary>
    /// The header always shows the icon, and a row shows it only when it matches a product
    /// instance.
    /// </summary>
    private ImageSource? ProductInstance_Image(CoreRow? row)
    {
        if (row is null || LoadItem(row).IsProductInstance)
        {
            return _product;
        }
        return null;
    }

    protected override DynamicGridColumns LoadColumns()
    {
        return ColumnsComponent!.LoadColumns();
    }

    protected override void LoadColumnsMenu(ContextMenu menu)
    {
        ColumnsComponent!.LoadColumnsMenu(menu);
    }

    protected override void SaveColumns(DynamicGridColumns columns)
    {
        ColumnsComponent!.SaveColumns(columns);
    }
    
    /// <summary>
    /// The header always shows the warning icon, and a row shows it only when Product.Issues is not
    /// blank.
    /// </summary>
    private ImageSource? Issues_Image(CoreRow? row)
    {
        if (row is not null)
        {
            var issue = row.Get<StockForecastItem, string>(x => x.Product.Issues);

            if (!CoreUtils.IsNullOrWhiteSpace(issue))
            {
                return _warning;
            }

            return null;
        }
        return _warning;
    }
    
    private FrameworkElement? Issues_Tooltip(DynamicActionColumn column, CoreRow? row)
    {
        if (row is not null)
        {
            return column.TextToolTip(row.Get<StockForecastItem, string>(x => x.Product.Issues)!);
        }
        return null;      

    }

    protected override IDynamicGridUIComponent<StockForecastItem> CreateUIComponent()
    {
        // Created once and cached, so FilterRecord calls CheckSuppliers on the same component the
        // grid uses.
        return _uicomponent ??= new UIComponent(this);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);

        // Options are cleared after the base configures them, so only the options set below are
        // enabled.
        options.Clear();
        
        options.RecordCount = true;
        options.SelectColumns = true;
        options.FilterRows = true;
        options.ExportData = true;
        options.MultiSelect = true;
        options.HideDatabaseFilters = true; // No point in database filters - all data is loaded "in bulk".
    }

    protected override void ConfigureColumnGroups()
    {
        base.ConfigureColumnGroups();

        // Each group names a first and a last column by tag, so the groups depend on the order of
        // the CreateColumn calls in the constructor: Min., Hld. and PO. fall under General Stock,
        // and BOM., Hld. and PO. under Job Stock.
        AddColumnGrouping().
            AddGroup("Usage", GetColumn(ColumnTag.UsageDays), GetColumn(ColumnTag.Usage)).
            AddGroup("General Stock", GetColumn(ColumnTag.MinimumStockRequired), GetColumn(ColumnTag.GeneralPurchaseOrders)).
            AddGroup("Job Stock", GetColumn(ColumnTag.JobStockRequired), GetColumn(ColumnTag.JobPurchaseOrders));
    }

    public override DynamicGridColumns GenerateColumns()
    {
        var columns = new DynamicGridColumns();

        columns.Add<StockForecastItem>(x => x.Product.Code, 120, "Product Code", "", ObmeLor.Core.Alignment.MiddleCenter);
        columns.Add<StockForecastItem>(x => x.Product.Name, 0, "Product Name", "", ObmeLor.Core.Alignment.MiddleLeft);
        columns.Add<StockForecastItem>(x => x.Style.Code, 120, "Style Code", "", ObmeLor.Core.Alignment.MiddleCenter);
        columns.Add<StockForecastItem>(x => x.Dimensions.UnitSize, 120, "Unit Size", "", ObmeLor.Core.Alignment.MiddleCenter);

        return columns;
    }

    /// <summary>
    /// The tag lets GetColumn, DoDoubleClick and GetColumnCalculatedData identify the column, and
    /// the filter lists the distinct calculated values for that tag.
    /// </summary>
    private DynamicTextColumn CreateColumn(DynamicTextColumn.GetTextDelegate calculate, ColumnTag tag, string header, string format)
    {
        var column = new DynamicTextColumn(calculate)
        {
            Width = 65,
            Format = format,
            Position = DynamicActionColumnPosition.Right,
            Tag = tag,
            HeaderText = header,
            GetFilter = () => new DynamicColumnFilter<double?>(
                    r => GetColumnCalculatedData(tag, r),
                    filter => GetColumnFilterItems(filter, tag))
        };
        ActionColumns.Add(column);
        return column;
    }

    /// <summary>
    /// Throws if no action column has the tag, and returns null if the column found is not a text
    /// column.
    /// </summary>
    private DynamicTextColumn GetColumn(ColumnTag tag)
    {
        return ActionColumns.First(x => Equals(x.Tag, tag)) as DynamicTextColumn;
    }
    
    /// <summary>
    /// Days, Avg. and Min. show a value only for rows that match a product instance; other rows and
    /// the header show 0.
    /// </summary>
    private object GetAverage(CoreRow? row)
    {
        if (row is not null)
        {
            var item = LoadItem(row);
            if (item.IsProductInstance)
            {
                return item.Usage;
            }
        }
        
        return 0.0;
    }

    private object GetPeriod(CoreRow? row)
    {
        if (row is not null)
        {
            var item = LoadItem(row);
            if (item.IsProductInstance)
            {
                return item.UsageDays;
            }
        }
        
        return 0;
    }

    private object GetMinimumStockLevel(CoreRow? row)
    {
        if (row is not null)
        {
            var item = LoadItem(row);
            if (item.IsProductInstance)
            {
                return item.CalculatedMinimumStock;
            }
        }
        
        return 0.0;
    }

    /// <summary>
    /// Stock, purchase order and BOM columns show their value for every row, whether or not it
    /// matches a product instance.
    /// </summary>
    private object GetGeneralStockLevel(CoreRow? row)
    {
        return row is not null ? LoadItem(row).GenStock : 0.0;
    }

    private object GetGeneralPurchaseOrder(CoreRow? row)
    {
        return row is not null ? LoadItem(row).GenPO : 0.0;
    }

    private object GetBOMBalance(CoreRow? row)
    {
        return row is not null ? LoadItem(row).JobBOM : 0.0;
    }

    private object GetReservedStock(CoreRow? row)
    {
        return row is not null ? LoadItem(row).JobStock : 0.0;
    }

    private object GetReservedPurchaseOrder(CoreRow? row)
    {
        return row is not null ? LoadItem(row).JobPO : 0.0;
    }

    /// <summary>
    /// Shows Optimised when Properties.Optimise is set and Required otherwise; a value effectively
    /// equal to zero shows as blank. Example: Required 3.456 shows as "3.46".
    /// </summary>
    private object GetBalanceRequired(CoreRow? row)
    {
        if (row is not null)
        {
            var item = LoadItem(row);
            if (!(Properties?.Optimise ?? false))
            {
                if (!CoreUtils.IsEffectivelyEqual(item.Required, 0.0))
                {
                    return $"{item.Required:F2}";
                }
                return "";
            }
            // Optimised
            else
            {
                if (!CoreUtils.IsEffectivelyEqual(item.Optimised, 0.0))
                {
                    return $"{item.Optimised:F2}";
                }
                return "";
            }
        }
        return "";
    }

    /// <summary>
    /// Each function builds its grid only when called, and a null result is skipped. The tab header
    /// is the last segment of the entity type name after Neatify, each grid is refreshed before
    /// display, and the window is modal.
    /// </summary>
    private void ShowDetailGrid(string title, params Func<IDynamicDataGrid?>[] gridfuncs)
    {
        ThemableWindow window = new()
        {
            Title = title
        };
        var tabcontrol = new DynamicTabControl
        {
            TabStripPlacement = Dock.Bottom,
            Margin = new Thickness(5),
        };
        window.Content = tabcontrol;

        foreach (var gridfunc in gridfuncs)
        {
            var grid = gridfunc();
            if (grid is not null)
            {
                tabcontrol.Items.Add(new DynamicTabItem()
                {
                    Header = grid.DataType.Name.Split('.').Last().Neatify(),
                    Content = grid
                });
                grid.Refresh(true, true);
            }
        }
        window.ShowDialog();
    }

    /// <summary>
    /// Creates a DynamicDataGrid for TEntity by reflection. Its database filter always matches the
    /// product, then adds dimensions, style, the current JobIDs and the extra filter where given.
    /// The optional row filter is applied to each record after loading.
    /// </summary>
    private IDynamicDataGrid? BuildDetailGrid<TEntity>(string tag,
        Expression<Func<TEntity, Guid>>? productcol, Guid productid,
        Expression<Func<TEntity, Guid>>? stylecol, Guid? styleid,
        Expression<Func<TEntity, IDimensions>> dimcol, IDimensions dimensions,
        Expression<Func<TEntity, Guid>>? jobcol,
        Filter<TEntity>? extrafilter,
        Func<CoreRow, bool>? rowfilter)
        where TEntity : Entity, IRemotable, IPersistent, new()
    {
        IFilter FilterFunc(Type t)
        {
            Filter<TEntity> filter = FilterBuilder.IsEqualTo(Filter<TEntity>.Where(productcol), productid);

            // A null dimensions value leaves dimensions out of the filter.
            if (dimensions is not null)
            {
                filter = filter.And(dimcol).DimensionEquals(dimensions);
            }

            // The style condition is added only when a style ID was passed; DoDoubleClick passes
            // one only when HasStyle is true.
            if (styleid.HasValue)
            {
                filter = FilterBuilder.IsEqualTo(filter.And(stylecol), styleid);
            }

            // Job filters

            if (jobcol is not null)
            {
                // The filter reads JobIDs each time it is defined, so it follows the current job
                // selection, not the selection when the grid was built.
                filter = filter.And(FilterBuilder.InList(Filter<TEntity>.Where(jobcol), JobIDs));
            }

            if (extrafilter is not null)
            {
                filter = filter.And(extrafilter);
            }
            return filter;
        }

        // Without a row filter, every loaded record is kept.
        bool Filter(CoreRow row) => rowfilter?.Invoke(row) ?? true;

        var grid = Activator.CreateInstance(typeof(DynamicDataGrid<>).MakeGenericType(typeof(TEntity))) as IDynamicDataGrid;
        if (grid is null)
        {
            MessageWindow.ShowError("Cannot create Grid for [" + typeof(TEntity).Name + "]", "", "Error");
            return null;
        }
        // Gives each detail grid its own saved column layout under the main grid's tag.
        grid.ColumnsTag = ColumnsTag + "." + tag;

        grid.Reconfigure(options =>
        {
            options.Clear();
            options.FilterRows = true; // So we can use cached data.
            options.SelectColumns = true;
        });
        grid.OnDefineFilter += FilterFunc;
        grid.OnFilterRecord += Filter;
        return grid;
    }
    
    /// <summary>
    /// Only columns tagged with a ColumnTag respond. Usage and general holdings show records with
    /// an empty job ID. Job BOM shows approved bill-of-materials items and issue movements for the
    /// selected jobs, and job holdings shows holdings for those jobs. Other tags open nothing.
    /// </summary>
    protected override void DoDoubleClick(object sender, DynamicGridCellClickEventArgs args)
    {
        if (args.Row is not null && args.Column?.Tag is ColumnTag tag)
        {
            var item = LoadItem(args.Row);
            // Filters the details by style only when style columns are shown; otherwise every
            // style of the product is included.
            Guid? styleid = HasStyle() ? item.Style.ID : null;
            switch (tag)
            {    
                case ColumnTag.Usage:
                {
                    ShowDetailGrid("Stock Usage", () => BuildDetailGrid<StockMovement>(ColumnTag.GeneralStockHoldings.ToString(),
                        x => x.Product.ID, item.Product.ID,
                        x => x.Style.ID, styleid,
                        x => x.Dimensions, item.Dimensions,
                        null,
                        FilterBuilder.IsEqualTo(Filter<StockMovement>.Where(x => x.Job.ID), Guid.Empty),
                        null));
                    break;
                }
                case ColumnTag.GeneralStockHoldings:
                {
                    ShowDetailGrid("Stock Holdings", () => BuildDetailGrid<StockHolding>(ColumnTag.GeneralStockHoldings.ToString(),
                        x => x.Product.ID, item.Product.ID,
                        x => x.Style.ID, styleid,
                        x => x.Dimensions, item.Dimensions,
                        null,
                        FilterBuilder.IsEqualTo(Filter<StockHolding>.Where(x => x.Job.ID), Guid.Empty),
                        null));
                    break;
                }
                case ColumnTag.JobStockRequired:
                {
                    ShowDetailGrid("Bills Of Materials", () => BuildDetailGrid<JobBillOfMaterialsItem>(ColumnTag.JobStockRequired.ToString(),
                        x => x.Product.ID, item.Product.ID,
                        x => x.Style.ID, styleid,
                        x => x.Dimensions, item.Dimensions,
                        x => x.Job.ID,
                        FilterBuilder.IsNotEqualTo(Filter<JobBillOfMaterialsItem>.Where(x => x.BillOfMaterials.Approved), DateTime.MinValue),
                        null),
                        () => BuildDetailGrid<StockMovement>("JobStockIssued",
                        x => x.Product.ID, item.Product.ID,
                        x => x.Style.ID, styleid,
                        x => x.Dimensions, item.Dimensions,
                        x => x.Job.ID,
                        FilterBuilder.IsEqualTo(Filter<StockMovement>.Where(x => x.Type), StockMovementType.Issue),
                        null));
                    break;
                }
                case ColumnTag.JobStockHoldings:
                {
                    ShowDetailGrid("Stock Holdings", () => BuildDetailGrid<StockHolding>(ColumnTag.JobStockHoldings.ToString(),
                        x => x.Product.ID, item.Product.ID,
                        x => x.Style.ID, styleid,
                        x => x.Dimensions, item.Dimensions,
                        x => x.Job.ID,
                        null,
                        null));
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns no menu when no rows are given, when the user cannot edit ProductInstance, or when
    /// none of the rows matches a product instance.
    /// </summary>
    private ContextMenu? ProductInstance_Menu(CoreRow?[]? rows)
    {
        if (rows is null || rows.Length == 0
            || !Security.CanEdit<ProductInstance>())
        {
            return null;
        }

        var items = LoadItems(rows);
        if (items.Any(x => x.IsProductInstance))
        {
            var result = new ContextMenu();
            result.AddItem("Edit ProductInstance", null, items, EditProductInstance_Click);
            return result;
        }

        return null;
    }

    /// <summary>
    /// Gathers the product instances of every chosen item into one edit. If the edit is accepted,
    /// only the changed instances are saved, and the grid reloads.
    /// </summary>
    private void EditProductInstance_Click(StockForecastItem[] sfItems)
    {
        var instances = sfItems.SelectMany(x => x.ProductInstances).ToArray();
        // The editing grid is created once and reused for later edits.
        _instanceGrid ??= new DynamicDataGrid<ProductInstance>();
        if (_instanceGrid.EditItems(instances))
        {
            Client.Save(instances.Where(x => x.IsChanged()), "Updated from Stock Forecast Screen");
            Refresh(false, true);
        }
    }

    /// <summary>
    /// True when any data column under Style other than Style.ID is present. Example: "Style.Code"
    /// gives true, while only "Style.ID" gives false.
    /// </summary>
    private bool HasStyle()
    {
        return DataColumns().ColumnNames().Any(x => x.StartsWith("Style.") && !x.Equals("Style.ID"));
    }
    
        /// <summary>
        /// Column indices are looked up once, and rows are then matched on product, on style only
        /// when a style ID is given, on dimensions, and on job ID in jobids. An empty jobids array
        /// matches no rows.
        /// </summary>
        private CoreRow[] GetRows<TSource>(CoreTable table, Guid productid, Guid? styleid, IDimensions dimensions, Guid[] jobids)
        where TSource : IJobMaterial
    {
        var productcol = table.GetColumnIndex<TSource>(x => x.Product.ID);
        var stylecol = styleid.HasValue
            ? table.GetColumnIndex<TSource>(x => x.Style.ID)
            : -1;
        var dimCols = Dimensions.GetFilterColumnIndices<TSource>(table, x => x.Dimensions);
        var jobcol = table.GetColumnIndex<TSource>(x => x.Job.ID);

        CoreRow[] rows = table.Rows.Where(r =>
            Equals(r.Values[productcol], productid)
            && (!styleid.HasValue || Equals(r.Values[stylecol], styleid))
            && Dimensions.ToDimensions<StockDimensions>(r, dimCols).Equals(dimensions)
            && jobids.Any(x => Equals(x, r.Values[jobcol])))
        .ToArray();

        return rows;
    }

        /// <summary>
        /// Sums the source column over the rows and treats null values as 0; a column missing from
        /// the table gives 0. When both target and aggregate are given, the total is also written
        /// into target.
        /// </summary>
        double Aggregate<TSource>(CoreTable table, IEnumerable<CoreRow> rows, bool hasstyle, bool hasjob, Expression<Func<TSource, object>> source, CoreRow target = null, Expression<Func<ProductInstance, object>> aggregate= null)
    {
        var srcol = table.GetColumnIndex(source);
        if(srcol == -1) return 0.0;

        var result = rows.Aggregate(0.0, (value, row) => value + (double)(row.Values[srcol] ?? 0.0));

        if (aggregate is not null)
        {
            target?.Set(aggregate, result);
        }
        
        return result;
    }

    /// <summary>
    /// Gives the value each column filter uses. UsageDays is widened to double, BalanceRequired
    /// follows the same Optimise choice as GetBalanceRequired, and untagged columns give null.
    /// </summary>
    private double? GetColumnCalculatedData(ColumnTag tag, CoreRow row)
    {
        return tag switch
        {
            ColumnTag.Usage => row.Get<StockForecastItem, double>(x => x.Usage),
            ColumnTag.UsageDays => row.Get<StockForecastItem, int>(x => x.UsageDays),
            ColumnTag.MinimumStockRequired => row.Get<StockForecastItem, double>(x => x.CalculatedMinimumStock),

            ColumnTag.GeneralStockHoldings => row.Get<StockForecastItem, double>(x => x.GenStock),
            ColumnTag.GeneralPurchaseOrders => row.Get<StockForecastItem, double>(x => x.GenPO),

            ColumnTag.JobStockRequired => row.Get<StockForecastItem, double>(x => x.JobBOM),
            ColumnTag.JobStockHoldings => row.Get<StockForecastItem, double>(x => x.JobStock),
            ColumnTag.JobPurchaseOrders => row.Get<StockForecastItem, double>(x => x.JobPO),

            ColumnTag.BalanceRequired => (Properties?.Optimise ?? false) ? row.Get<StockForecastItem, double>(x => x.Optimised) : row.Get<StockForecastItem, double>(x => x.Required),

            _ => null
        };
    }

    /// <summary>
    /// Builds the filter choices from the distinct non-null values, sorted ascending and labelled
    /// with two decimals. Example: values 2, 0.5 and 2 give "0.50" and "2.00".
    /// </summary>
    private IEnumerable<Tuple<string, double?>> GetColumnFilterItems(
        DynamicColumnFilter<double?> filter,
        ColumnTag tag)
    {
        var items = new HashSet<double>();
        var rows = ((IDynamicGridColumnFilter)filter).GetRowsToFilter(this);
        foreach (var row in rows)
        {
            var value = GetColumnCalculatedData(tag, row);
            if (value is not null)
            {
                if (!items.Contains(value.Value))
                {
                    items.Add(value.Value);
                }
            }
        }

        var values = items.ToArray();
        Array.Sort(values);

        return values.Select(x => new Tuple<string, double?>(x.ToString("F2"), x));
    }

    /// <summary>
    /// Starts from the base filter result. RequiredOnly then hides rows whose shown balance is
    /// effectively zero.
    /// </summary>
    protected override bool FilterRecord(CoreRow row)
    {
        bool result = base.FilterRecord(row);
        
        if(Properties?.RequiredOnly ?? false)
        {
            result =  result && 
                ((Properties?.Optimise ?? false)
                ? !CoreUtils.IsEffectivelyEqual(row.Get<StockForecastItem, double>(x => x.Optimised), 0.0)
                : !CoreUtils.IsEffectivelyEqual(row.Get<StockForecastItem, double>(x => x.Required), 0.0));
        }

        // Supplier filtering applies unless AllStock is set to true, including when Properties is
        // null; if there is no UI component yet, rows are hidden.
        if (Properties?.AllStock != true)
        {
            result = result && (_uicomponent?.CheckSuppliers(row) ?? false);
        }
 
        return result;
    }

    /// <summary>
    /// Keeps only the rows that pass every current filter predicate, so Select all and Order Stock
    /// act only on those rows.
    /// </summary>
    private IEnumerable<CoreRow> FilterRows(IEnumerable<CoreRow> rows)
    {
        var predicates = GetFilterPredicates();

        return rows.Where(r => predicates.All(x => x.Item2(r)));
    }

    private bool SelectForOrder_Click(CoreRow? row)
    {
        // ColumnHeader was clicked - popup a menu to select/deselect all rows
        if (row is null)
        {
            var describe = new ContextMenu();
            describe.AddItem("Select all", null, () =>
            {
                foreach (var dataRow in FilterRows(Data.Rows))
                {
                    SelectedForOrder.Add(RowToValueTuple(dataRow));
                    InvalidateRow(dataRow);
                }

                OrderButton.IsEnabled = SelectedForOrder.Count > 0;
            });
            describe.AddItem("Deselect all", null, () =>
            {
                SelectedForOrder.Clear();
                InvalidateGrid();
                OrderButton.IsEnabled = false;
            });
            describe.IsOpen = true;
            return false;
        }
        
        var key = RowToValueTuple(row);
        // Toggles the mark: Remove returns false when the key is absent, and the key is then
        // added.
        if (!SelectedForOrder.Remove(key))
        {
            SelectedForOrder.Add(key);
        }

        OrderButton.IsEnabled = SelectedForOrder.Count > 0;
        InvalidateRow(row);
        return false;
    }

    /// <summary>
    /// Other dimension fields are not part of the key, so rows that differ only in those fields
    /// share one order mark.
    /// </summary>
    private static (Guid GroupID, Guid productID, Guid styleID, string unitSize) RowToValueTuple(CoreRow row)
    {
        return (row.Get<StockForecastItem, Guid>(x => x.Product.Group.ID),
            row.Get<StockForecastItem, Guid>(x => x.Product.ID),
            row.Get<StockForecastItem, Guid>(x => x.Style.ID),
            row.Get<StockForecastItem, string>(x => x.Dimensions.UnitSize));
    }

    /// <summary>
    /// The header always shows the cart, and a row shows it only while it is marked.
    /// </summary>
    private ImageSource? SelectForOrder_Image(CoreRow? row)
    {
        if (row is not null)
        {
            var item = RowToValueTuple(row);
            if (SelectedForOrder.Contains(item))
            {
                return _cart;
            }

            return null;
        }
        
        return _cart;
    }
    
    /// <summary>
    /// The rows passed in are replaced by the marked rows that pass the current filters. For each
    /// item, the total comes from Optimised or Required. The general shortfall is added under an
    /// empty job ID, and each job with a positive requirement is added under its own ID. Example:
    /// minimum 10, holdings 4, PO 2 gives 4 for general stock.
    /// </summary>
    private bool OrderStock_Click(Button button, CoreRow[]? rows)
    {
        rows = FilterRows(Data.Rows.Where(x => SelectedForOrder.Contains(RowToValueTuple(x)))).ToArray();

        if (rows.Length == 0)
            return false;
        
        var requests = new List<StockForecastOrderData>();
        
        foreach (var item in LoadItems(rows))
        {
            var request = new StockForecastOrderData(item.Product, item.Style, item.Dimensions);
            
            request.RequiredQuantity = (Properties?.Optimise ?? false) ? item.Optimised : item.Required;
            if (item.StockRequired > 0)
                request.SetRequiredQuantity(Guid.Empty, Guid.Empty, "", item.StockRequired);
            
            foreach (var (jobid, jobinfo) in item.JobInfo)
            {
                if (jobinfo.Required > 0)
                {
                    request.SetRequiredQuantity(jobid, Guid.Empty, jobinfo.JobNumber, jobinfo.Required);
                }
            }
            
            requests.Add(request);
        }

        var window = new StockForecastOrderScreen(requests, true)
        {
            Owner = Application.Current.MainWindow
        };
        // Cancelling leaves the marks in place so the user can retry.
        if (!(window.ShowDialog() ?? false))
            return false;

        window.CreateOrders("Stock Forecast");
        
        SelectedForOrder.Clear();
        OrderButton.IsEnabled = false;
        
        return true;
    }

    /// <summary>
    /// A ItemKey is the key to grouping entries in the
    /// Stock Forecast output. This class serves as the
    /// grouping key, but is not actually part of the Entity
    /// model - it's just used internally within the StockForecast
    /// calculation.
    /// </summary>
    private class ItemKey
    {
        public ItemKey(Guid productID, Guid styleID, StockDimensions dimensions)
        {
            ProductID = productID;
            StyleID = styleID;
            Dimensions = dimensions;
        }
        
        public Guid ProductID { get; set; }
        public Guid StyleID { get; set; }
        public StockDimensions Dimensions { get; set; }

        public override bool Equals(object? obj)
        {
            if (obj is ItemKey key)
            {
                return ProductID == key.ProductID
                    && StyleID == key.StyleID
                    && Dimensions.Equals(key.Dimensions);
            }
            return false;
        }
        
        /// <summary>
        /// Uses StockDimensions' own hash code, which has to agree with its Equals for ItemKey to
        /// work as a dictionary or set key.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(ProductID, StyleID, Dimensions);
        }
    }
    
    public event DataModelUpdateEvent? OnUpdateDataModel;
    
    public string SectionName => "Stock Forecast";
    
    /// <summary>
    /// Returns a new product-instance data model each call and ignores the selection.
    /// </summary>
    public DataModel DataModel(Selection selection)
    {
        return new AutoDataModel<ProductInstance>(null);
    }
}
