/*
 * Shows one dashboard table in a grid. The presenter keeps a single ContentControl and swaps its
 * content whenever the chosen table or data component changes. The new content is either a grid
 * bound to that table's columns or a grey placeholder when no table exists. In preview mode the
 * grid's column menu gains items for picking the table and editing the data component, and saved
 * column layouts go into the presenter's properties. Properties must be set before DataComponent,
 * since assigning DataComponent rebuilds the view at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace ObmeLor.Wpf.Dashboard;

public class DynamicDashboardGridPresenterProperties : BaseObject
{
    public string Table { get; set; } = "";
    /// <summary>
    /// Saved grid column layout; null means the grid's generated default columns.
    /// </summary>
    public DynamicGridColumns? Columns { get; set; } = null;
}

[Caption("Grid")]
public class DynamicDashboardGridPresenter : IDynamicDashboardDataPresenter<DynamicDashboardGridPresenterProperties>
{
    public DynamicDashboardGridPresenterProperties Properties { get; set; }

    /// <summary>
    /// The same control is returned by every Setup call; only its content is replaced.
    /// </summary>
    private readonly ContentControl Content = new ContentControl();

    private DynamicDashboardDataComponent? _dataComponent;

    private CoreTableGrid? Grid;
    private DynamicDashboardData? _data;
    
    public DynamicDashboardDataComponent DataComponent
    {
        get => _dataComponent!;
        set
        {
            _dataComponent = value;
            UpdateData();
        }
    }

    public int PreviewHeight => 300;
    public bool IsPreview { get; set; } = false;

    public FrameworkElement Setup()
    {
        UpdateData();
        return Content;
    }

    private void UpdateData()
    {
        // A blank or unknown table key falls back to the first table, or to an empty key when
        // there are no tables.
        if (Properties.Table.IsNullOrWhiteSpace() || !DataComponent.TryGetTable(Properties.Table, out _))
        {
            Properties.Table = DataComponent.Tables.FirstOrDefault()?.Key ?? "";
        }

        if (!DataComponent.TryGetTable(Properties.Table, out _))
        {
            // Placeholder whose context menu, in preview mode, still offers Select Table and
            // Select Data, so a dashboard with no tables can be set up.
            var border = new Border
            {
                Background = System.Windows.Media.Colors.DimGray.ToBrush()
            };
            border.ContextMenuOpening += Border_ContextMenuOpening;
            Content.Content = border;
            return;
        }
        
        // A new grid is built on each call, so callers that already have data call Refresh
        // afterwards to fill it.
        Grid = new DataGrid(this)
        {
            ColumnSchema = new DataGridColumnSchema(this)
        };
        Grid.Refresh();
        Content.Content = Grid;
    }
    
    private void CustomiseMenu(ContextMenu menu)
    {
        if(!IsPreview) return;
        
        var subMenu = menu.AddItem("Select Table");
        
        foreach (var table in DataComponent.Tables)
        {
            subMenu.AddCheckMenuItem(table.Key, table.Key, SelectTable_Click, Properties.Table == table.Key);
        }

        // With one table or none there is nothing to choose, so the submenu is dropped.
        if (subMenu.Items.Count <= 1)
        {
            menu.Items.Remove(subMenu);
        }
        
        menu.AddItem("Select Data", null, SelectData_Click);
    }

    private void SelectData_Click()
    {
        if (Editor.DynamicDashboardDataEditor.Execute(DataComponent))
        {
            UpdateData();
            // Loads at most 100 records per query for the preview; the continuation runs on the UI
            // thread's synchronization context, so it can show errors and update the grid.
            DataComponent.RunQueryAsync(100).ContinueWith(data =>
            {
                if (data.Exception != null)
                {
                    MessageWindow.ShowError("Error loading data.", data.Exception);
                }
                else
                {
                    Refresh(data.Result);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    private void SelectTable_Click(string key, bool isChecked)
    {
        if (!isChecked) return;
        
        Properties.Table = key;
        // Saved columns belong to the previous table, so they are cleared to let the new table
        // generate its own.
        Properties.Columns = null;
        UpdateData();
        if (_data != null)
        {
            Refresh(_data);
        }
    }

    private void Border_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var menu = new ContextMenu();
        CustomiseMenu(menu);
        menu.IsOpen = true;
        e.Handled = true;
    }

    private class DataGridColumnSchema : IDynamicGridColumnSchema
    {
        private DynamicDashboardGridPresenter Presenter;
        
        public DataGridColumnSchema(DynamicDashboardGridPresenter presenter)
        {
            this.Presenter = presenter;
        }
        
        public IEnumerable<string> ColumnNames
        {
            get
            {
                if (Presenter.DataComponent.TryGetTable(Presenter.Properties.Table, out var table))
                {
                    // Only columns whose data type has an editor are offered to the grid.
                    return table.GetColumns(Presenter.DataComponent).Where(x => EditorUtils.GetEditor(x.DataType) != null).Select(x => x.ColumnName);
                }

                return [];
            }
        }

        public DynamicGridColumn? GetColumn(string column)
        {
            // Throws if the table or column is missing, since GetTable and First do not return
            // null.
            return DynamicGridColumn.FromCoreColumn(Presenter.DataComponent.GetTable(Presenter.Properties.Table).GetColumns(Presenter.DataComponent).First(x => x.ColumnName == column));
        }

        public string? GetComment(string column) => null;
        public bool IsVisible(string column) => true;
    }

    private class DataGrid : CoreTableGrid
    {
        private DynamicDashboardGridPresenter Presenter;
        
        public DataGrid(DynamicDashboardGridPresenter presenter)
        {
            this.Presenter = presenter;
        }
        
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Lets the user choose and save columns, which flow back through SaveColumns.
            options.SelectColumns = true;
        }

        public override DynamicGridColumns GenerateColumns()
        {
            if (Presenter.Properties.Columns != null)
            {
                var newColumns = new DynamicGridColumns();
                // Builds a new collection from Copy() of each saved column rather than handing the
                // saved collection itself to the grid.
                newColumns.AddRange(Presenter.Properties.Columns.Select(x => x.Copy()));
                return newColumns;
            }
            return base.GenerateColumns();
        }

        protected override void LoadColumnsMenu(ContextMenu menu)
        {
            base.LoadColumnsMenu(menu);
            menu.AddSeparatorIfNeeded();
            Presenter.CustomiseMenu(menu);
            menu.RemoveUnnecessarySeparators();
        }
        
        protected override void SaveColumns(DynamicGridColumns columns)
        {
            base.SaveColumns(columns);
            // An empty layout is saved as null, so the next load falls back to the default
            // columns.
            Presenter.Properties.Columns = columns.Count > 0 ? columns : null;
        }
        
        protected override DynamicGridColumns LoadColumns()
        {
            return Presenter.Properties.Columns ?? base.LoadColumns();
        }
    }

    public void Refresh(DynamicDashboardData data)
    {
        _data = data;
        // Does nothing until a grid exists for a known table; the data is still kept so a later
        // table switch can show it.
        if (DataComponent.TryGetTable(Properties.Table, out var query) && Grid != null)
        {
            if(data.TryGetData(Properties.Table, out var table))
            {
                Grid.Table = table;
            }
            else
            {
                // Data without this table clears the current rows rather than leaving rows from an
                // earlier load.
                Grid.Table.Rows.Clear();
            }
            Grid.Refresh(false, true);
        }
    }

    public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
    {
        return;
    }
}
