/*
 * Shows a grid of T records in a themed modal window and reports the user's picks as IDs, a
 * CoreTable or entities fetched again from the server. Picks come from two sources that
 * SelectedRows merges: the grid's own selection, and rows ticked in an optional image column,
 * which are kept in _selectedRows. ShowDialogInternal creates the window and stores it in the
 * window field, and the OK, Cancel and double-click handlers set its DialogResult. IDs, Data and
 * Items read that result through GetWindow, so they throw until a dialog has been shown. The
 * grid's filter selections are saved and reloaded per grid tag, and the static helpers construct
 * the dialog, show it and convert Data().
 */
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Syncfusion.Data;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace ObmeLor.DynamicGrid;

public class MultiSelectDialog<T> : IMultiSelectDialog where T : Entity, IRemotable, IPersistent, new()
{
    /// <summary>
    /// Set only when the constructor gets a column list, and then Data() uses it to shape its
    /// output table.
    /// </summary>
    private readonly Columns<T>? _columns;

    /// <summary>
    /// Grid_OnReload adds this filter to the criteria of every reload.
    /// </summary>
    private readonly Filter<T>? _filter;

    private bool _showTickBox;
    private DynamicActionColumn? _tickBoxColumn;
    /// <summary>
    /// Turning this on adds the image column at the start of the grid only if it isn't already
    /// there, and turning it off removes it. The grid refreshes only when it is already ready.
    /// </summary>
    public bool ShowTickBox
    {
        get
        {
            return _showTickBox;
        }
        set
        {
            _showTickBox = value;
            if (value && _tickBoxColumn == null)
            {
                _tickBoxColumn = new DynamicImageColumn(Tick_Image, Tick_Click)
                {
                    Position = DynamicActionColumnPosition.Start
                };
                datagrid.ActionColumns.Add(_tickBoxColumn);
                if (datagrid.IsReady)
                {
                    datagrid.Refresh(true, false);
                }
            }
            else if (!value)
            {
                if (_tickBoxColumn != null)
                {
                    datagrid.ActionColumns.Remove(_tickBoxColumn);
                    _tickBoxColumn = null;
                    if (datagrid.IsReady)
                    {
                        datagrid.Refresh(true, false);
                    }
                }
            }
        }
    }

    private DynamicDataGrid<T> datagrid;

    private Button CancelButton;

    private Button OKButton;

    ImageSource _tick = WPF.Lucide.check_circle;

    private ThemableWindow window = null;

    public bool CanAdd { get; set; } = true;

    /// <summary>
    /// Rows ticked through the tick column, kept apart from the grid's own selection.
    /// Datagrid_AfterRefresh clears it after every refresh.
    /// </summary>
    private HashSet<CoreRow> _selectedRows = new HashSet<CoreRow>();
    
    public MultiSelectDialog(Filter<T>? filter, Columns<T>? columns, bool multiselect = true)
    {
        _filter = filter;
        datagrid = new DynamicDataGrid<T>
        {
            Margin = new Thickness(5.0)
        };
        datagrid.Reconfigure(delegate(DynamicGridOptions options)
        {
            options.BeginUpdate();
            options.Clear();
            options.SelectColumns = true;
            options.FilterRows = true;
            if (multiselect)
            {
                options.MultiSelect = true;
            }
            // AddRows takes whatever CanAdd holds at the moment this delegate runs.
            options.AddRows = CanAdd;
            options.RecordCount = true;
            options.EndUpdate();
        });
        datagrid.Reconfigure();
        OKButton = datagrid.AddButton("OK", null, OKClick);
        OKButton.Width = 80.0;
        // Only Datagrid_OnSelectItem enables this, so ticking rows alone leaves OK disabled.
        OKButton.IsEnabled = false;
        CancelButton = datagrid.AddButton("Cancel", null, CancelClick);
        CancelButton.Width = 80.0;
        datagrid.OnReload += Grid_OnReload;
        datagrid.OnDoubleClick += Grid_DoubleClick;
        datagrid.ColumnsTag = "MSD";

        // With no column list, the lookup's default Visible and ReportDefault columns are loaded
        // as hidden columns instead.
        if (columns != null)
        {
            _columns = columns;
            foreach (Column<T> column in columns)
            {
                datagrid.AddHiddenColumn(column.Property);
            }
        }
        else
        {
            foreach (Column<T> item in LookupFactory.DefineColumns<T>().AddColumns(ColumnTypeFlags.Visible | ColumnTypeFlags.ReportDefault))
            {
                datagrid.AddHiddenColumn(item.ToString());
            }
        }
        // Saved filters are applied without a refresh. Each later filter choice is saved back
        // under the same grid tag, replacing the earlier settings.
        MultiSelectDialogSettings multiSelectDialogSettings = new UserConfiguration<MultiSelectDialogSettings>(datagrid.GetTag()).Load();
        datagrid.FilterComponent.SetSettings(multiSelectDialogSettings.Filters, refresh: false);
        datagrid.FilterComponent.OnFiltersSelected += delegate(DynamicGridSelectedFilterSettings settings)
        {
            MultiSelectDialogSettings configuration = new MultiSelectDialogSettings
            {
                Filters = settings
            };
            new UserConfiguration<MultiSelectDialogSettings>(datagrid.GetTag()).Save(configuration);
        };
        datagrid.SetValue(Grid.RowProperty, 0);
        datagrid.SetValue(Grid.ColumnProperty, 0);
        datagrid.SetValue(Grid.ColumnSpanProperty, 4);
        datagrid.OnSelectItem += Datagrid_OnSelectItem;
        datagrid.OnBeforeSelection += Datagrid_OnBeforeSelection;
        datagrid.AfterRefresh += Datagrid_AfterRefresh;
        datagrid.OnGetRowStyle = Datagrid_OnGetRowStyle;
    }

    /// <summary>
    /// The binding path names the tick column by its index in ActionColumns, e.g. "ActionColumn2"
    /// when it is the third action column. The converter ignores the bound value and checks
    /// _selectedRows: Silver when the row is ticked, White otherwise.
    /// </summary>
    private DynamicGridStyle Datagrid_OnGetRowStyle(CoreRow row, DynamicGridStyle defaultstyle)
    {
        var style = new DynamicGridRowStyle(defaultstyle); 
        if (_tickBoxColumn != null)
        {
            // The default style was overridden (and Background is no longer data bound), so we need to re-create the binding/converter when the value of the tickbox changes...
            style.Setters.Add(new Setter()
            {
                Property = defaultstyle.BackgroundProperty,
                Value = new System.Windows.Data.Binding($"ActionColumn{datagrid.ActionColumns.IndexOf(_tickBoxColumn)}"){Converter = new FuncConverter<object, Brush>(
                    (x) =>  _selectedRows.Contains(row) ? Colors.Silver.ToBrush() : Colors.White.ToBrush()
                )}
            });
        }
        return style;
    }

    /// <summary>
    /// Selected rows that are not ticked come first, then all ticked rows, so a row that is both
    /// appears once. E.g. selected {A, B} and ticked {B, C} give A, B, C.
    /// </summary>
    public IEnumerable<CoreRow> SelectedRows
    {
        get
        {
            return datagrid.SelectedRows.Where(x => !_selectedRows.Contains(x)).Concat(_selectedRows);
        }
    }

    private void Datagrid_OnBeforeSelection(DynamicGridSelectionChangingEventArgs args)
    {
    }
    private void Datagrid_AfterRefresh(object? sender, AfterRefreshEventArgs args)
    {
        _selectedRows.Clear();
    }

    /// <summary>
    /// Remove returns false when the row was not ticked, so one call toggles the row. InvalidateRow
    /// then redraws its image and background.
    /// </summary>
    private bool Tick_Click(CoreRow? row)
    {
        if (row == null)
        {
            return false;
        }
        else
        {
            if (!_selectedRows.Remove(row))
            {
                _selectedRows.Add(row);
            }
            datagrid.InvalidateRow(row);
            return false;
        }
    }

    /// <summary>
    /// A null row always gets the tick image.
    /// </summary>
    private ImageSource? Tick_Image(CoreRow? row)
    {
        if (row == null)
        {
            return _tick;
        }
        return _selectedRows.Contains(row) ? _tick : null;
    }
    
    /// <summary>
    /// These handlers only set DialogResult and close. IDs, Data and Items read the result
    /// afterwards.
    /// </summary>
    private bool OKClick(Button? button, CoreRow[] rows)
    {
        window.DialogResult = true;
        window.Close();
        return false;
    }

    private bool CancelClick(Button? button, CoreRow[] rows)
    {
        window.DialogResult = false;
        window.Close();
        return false;
    }
        

    public bool ShowDialog(string? column = null, string? value = null, FilterType filtertype = FilterType.Contains)
    {
        return ShowDialogInternal(null, column, value, filtertype);
    }
    
    public bool ShowDialog(string title)
    {
        return ShowDialogInternal(title);
    }

    /// <summary>
    /// Each call builds a new window around the same grid. The visual filter is added only when
    /// both column and value are non-blank, and the method returns true only for a DialogResult of
    /// true.
    /// </summary>
    private bool ShowDialogInternal(string? title, string? column = null, string? value = null, FilterType filtertype = FilterType.LessThan)
    {
        window = new ThemableWindow()
        {
            Title = title ?? "Select Items",
            WindowStyle = WindowStyle.SingleBorderWindow,
            Content = datagrid,
        };

        datagrid.Refresh(true, true);
        if (!column.IsNullOrWhiteSpace() && !value.IsNullOrWhiteSpace())
        {
            datagrid.AddVisualFilter(column, value, filtertype);
        }

        if (window.ShowDialog() == true)
            return true;
        return false;
    }

    /// <summary>
    /// CallerMemberName puts the calling method's name, such as IDs, into the exception message.
    /// </summary>
    private Window GetWindow([CallerMemberName] string methodName = "")
    {
        return window ?? throw new Exception($"Must call ShowDialog() before {methodName}()");
    }

    /// <summary>
    /// The result depends on DialogResult. True gives the IDs of SelectedRows, false gives a single
    /// Guid.Empty, and any other value gives an empty array.
    /// </summary>
    public Guid[] IDs()
    {
        var window = GetWindow();
        if (window.DialogResult == true)
        {
            return SelectedRows.Select(r => r.Get<T, Guid>(x => x.ID)).ToArray();
        }
        if (window.DialogResult == false)
            return new[] { Guid.Empty };
        return Array.Empty<Guid>();
    }

    /// <summary>
    /// The table always has an ID column and adds the other columns only when a column list was
    /// given. Selected rows are copied by column name only after OK and when the grid holds rows.
    /// Cancel yields one blank row, and any other case yields none.
    /// </summary>
    public CoreTable Data()
    {
        var window = GetWindow();
        var table = new CoreTable();
        table.Columns.Add(new CoreColumn { ColumnName = "ID", DataType = typeof(Guid) });
        if (_columns != null)
        {
            foreach (var column in _columns.Where(x => !string.Equals(x.Property, "ID")))
            {
                table.Columns.Add(new CoreColumn { ColumnName = column.Property, DataType = column.Type });
            }
        }

        if (window.DialogResult == true && datagrid.Data?.Rows.Any() == true)
        {
            foreach (var srow in SelectedRows)
            {
                var row = table.NewRow(false);
                foreach (var column in table.Columns)
                {
                    var value = srow[column.ColumnName];
                    row.Set(column.ColumnName, value);
                }
                table.Rows.Add(row);
            }
        }
        else if (window.DialogResult == false)
        {
            var row = table.NewRow();
            table.Rows.Add(row);
        }
        return table;
    }

    /// <summary>
    /// After OK, T records whose ID is in the selected list are queried again with the given
    /// columns. Cancel returns one new T, and an empty selection returns an empty array.
    /// </summary>
    public T[] Items(Columns<T>? columns = null)
    {
        var window = GetWindow();
        if (window.DialogResult == true)
        {
            var IDs = SelectedRows.Select(r => r.Get<T, Guid>(x => x.ID, true)).ToArray();
            if (IDs.Length > 0)
            {
                var client = new Client<T>();
                return client.Query(
                    Filter<T>.Where(x => x.ID).InList(IDs),
                    columns,
                    null,
                    null
                ).ToArray<T>();
            }
        }
        else if (window.DialogResult == false)
        {
            return new[] { new T() };
        }
        return Array.Empty<T>();
    }

    Entity[] IMultiSelectDialog.Items(IColumns? columns)
    {
        // A column set of any other type becomes null through the as cast.
        return Items(columns as Columns<T>);
    }

    /// <summary>
    /// A double-click accepts the dialog even while the OK button is disabled.
    /// </summary>
    private void Grid_DoubleClick(object? sender, HandledEventArgs args)
    {
        args.Handled = true;
        window.DialogResult = true;
        window.Close();
    }

    private void Datagrid_OnSelectItem(object? sender, DynamicGridSelectionEventArgs e)
    {
        // A null Rows list counts as no selection.
        OKButton.IsEnabled = e.Rows?.Any() ?? false;
    }

    private void Grid_OnReload(object? sender, Filters<T> criteria, Columns<T>? columns, ref SortOrder<T>? sortby)
    {
        if (_filter != null)
        {
            criteria.Add(_filter);
        }
    }


    /// <summary>
    /// Single-select mode. The result is built from Data(), so it holds only ID and the given
    /// columns. Returns false when no row was selected.
    /// </summary>
    public static bool SelectItem([NotNullWhen(true)] out T? item, Filter<T>? filter = null, Columns<T>? columns = null, string? title = null)
    {
        var dialog = new MultiSelectDialog<T>(filter, columns, multiselect: false);
        if (dialog.ShowDialogInternal(title))
        {
            item = dialog.Data().ToObjects<T>().FirstOrDefault();
            return item != null;
        }
        item = default;
        return false;
    }

    /// <summary>
    /// Returns true whenever the dialog is accepted, even if the array is empty.
    /// </summary>
    public static bool SelectItems([NotNullWhen(true)] out T[]? items, Filter<T>? filter = null, Columns<T>? columns = null, string? title = null)
    {
        var dialog = new MultiSelectDialog<T>(filter, columns);
        if (dialog.ShowDialogInternal(title))
        {
            items = dialog.Data().ToArray<T>();
            return true;
        }
        items = null;
        return false;
    }
}

/// <summary>
/// These generic forwarders let C# infer T from the out argument or the filter instead of naming
/// MultiSelectDialog&lt;T&gt;.
/// </summary>
public static class MultiSelectDialog
{
    public static bool SelectItem<T>([NotNullWhen(true)] out T? item, Filter<T>? filter = null, Columns<T>? columns = null, string? title = null) where T : Entity, IRemotable, IPersistent, new()
    {
        return MultiSelectDialog<T>.SelectItem(out item, filter, columns, title);
    }

    public static bool SelectItems<T>([NotNullWhen(true)] out T[]? items, Filter<T>? filter = null, Columns<T>? columns = null, string? title = null) where T : Entity, IRemotable, IPersistent, new()
    {
        return MultiSelectDialog<T>.SelectItems(out items, filter, columns, title);
    }
}
