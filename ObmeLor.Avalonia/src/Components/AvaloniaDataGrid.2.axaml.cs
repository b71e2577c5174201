/*
 * A data-grid module that can be filtered and searched. The private constructor builds a filter
 * panel, a menu bar, an optional view manager and search/refresh commands from a properties
 * object. UpdateContent saves the UI configuration, reads the view configuration, can clear the
 * data cache, resolves the row to select, builds a new AvaloniaTreeDataGrid and swaps it into
 * ContentPanel inside a scroll viewer on the UI thread. The _updating flag is shared between
 * UpdateContent and that UI-thread callback, so calls made while a rebuild is in progress return
 * at once. The drag handlers decide whether dropped files go to a file-type property,
 * MatchesFilter turns a value into searchable text, and GetPrintingContent hands the current grid
 * to printing.
 */
using System.Collections;
using System.ComponentModel;
using ObmeLor.Apps;
using System.Linq.Expressions;
using Avalonia.Data;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Apps.Mobile;
using ObmeLor.Core;
using ObmeLor.Avalonia.DataGrids;
using Syncfusion.Licensing;
using ObmeLor.Avalonia.Converters;
using Avalonia;
using Avalonia.Controls;
using ObmeLor.Avalonia.Common;
using ObmeLor.Avalonia.Dialogs;
using Avalonia.Platform.Storage;

using ObmeLor.Dynamic;
using ObmeLor.Dynamic.Avalonia;

namespace ObmeLor.Avalonia.Components;

public partial class AvaloniaDataGrid : AvaloniaModule, IPrintable
{
    public AvaloniaDataGrid()
    {
        InitializeComponent();
        // The panel starts empty and UpdateContent fills it later. While it is empty,
        // GetPrintingContent falls back to DataGrid.
        ContentPanel.Content = null;
        SearchText = "";
    }

    /// <summary>
    /// Chains to this() so the XAML parts exist before the panels and commands below are built.
    /// Properties must be assigned first, because the filter panel, the view manager and the
    /// Searchable flag all read it.
    /// </summary>
    private AvaloniaDataGrid(AvaloniaDataGridProperties props) : this()
    {
        Properties = props;
        FilterPanel = new AvaloniaFilterPanel(Properties.Filter);
        MenuBar = new AvaloniaDataGridMenuBar(this);

        // With DisableView set, ViewManager is never created; UpdateContent returns before it
        // would use it.
        if (!Properties.DisableView)
        {
            ViewManager = new AvaloniaViewManager(Properties);
        }

        Searchable = !Properties.DisableSearching;
        
        // SearchText is read when the command runs, not when it is created, and the command can
        // always execute.
        SearchCommand = new RelayCommand(() => SearchGrid(SearchText), () => true);
        
        
        RefreshCommand = new RelayCommand(() => RefreshData(), () => true);
    }

    protected override async Task<bool> UserInitialize()
    {
        // For the first build, a null selection means no row is preselected, and modified defaults
        // to true, so the data cache is cleared.
        UpdateContent(null);
        return true;
    }
    
    /// <summary>
    /// The default visibility -  determines whether the grid is one or zero columns wide
    /// </summary>
    public static readonly StyledProperty<bool?> DefaultIsVisibleProperty =
        AvaloniaProperty.Register<AvaloniaModule, bool?>(nameof(IsVisible), true, validate: IsVisibleValidator);

    public IRelayCommand SearchCommand { get; set; }

    public IRelayCommand RefreshCommand { get; set; }

    /// <summary>
    /// The empty-string default matches the value the constructor assigns.
    /// </summary>
    public static readonly StyledProperty<string> SearchTextProperty =
        AvaloniaProperty.Register<AvaloniaDataGrid, string>(nameof(SearchText), defaultValue: "");
    
    /// <summary>
    /// The current search text
    /// </summary>
    public string SearchText
    {
        get => GetValue(SearchTextProperty);
        set => SetValue(SearchTextProperty, value);
    }
    
    protected override void UpdateStyles()
    {
        if (DataGrid is not null)
            UpdateDataGridStyles(DataGrid);
    }

    /// <summary>
    /// Sets the referenced tab
    /// </summary>
    /// <param name="idx"></param>
    public void SelectTab(int idx)
    {
        // Setting the index and then forcing a layout pass makes the new selection take effect at
        // once rather than on the next layout.
        DataGrid.SelectedIndex = idx;
        DataGrid.UpdateLayout();
    }
    
    public void HideButtons()
    {
        HeaderButtons.IsVisible = false;
    }

    /// <summary>
    /// Set to true just before a grid is built and cleared inside the UI-thread callback after the
    /// content swap. While it is true, UpdateContent ignores overlapping calls rather than queueing
    /// them.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// selected holds the row IDs to reselect after the rebuild. Passing modified as false keeps
    /// the data manager's cache.
    /// </summary>
    public void UpdateContent(List<Guid>? selected, bool modified = true)
    {
        if (_updating)
        {
            return;
        }

        // The configuration is saved even when the view is disabled, because this runs before the
        // early return below.
        Properties.SaveUIConfiguration();

        if (Properties.DisableView)
            return;
        
        // The DisableView check above ensures ViewManager exists here.
        ViewConfiguration = ViewManager.ConfigFromUIData(Properties.View.ID);
        UIConfiguration = ViewConfiguration.GetConfiguration<DataGridUIConfiguration>();

        if (modified)
        {
            DataManager.ClearCache();
        }

        DataGridListItem selectedItem = null;
        
        if (selected is not null)
        {
            // Takes the first item whose ID is in selected, skipping CustomBaseObject items. For
            // example, selected = [A] over items A and B gives A.
            selectedItem = Items.FirstOrDefault(guid => guid.Item is not CustomBaseObject && selected.Contains(guid.ID));
            // When the grid has no items and the caller passes exactly one Guid.Empty, a
            // placeholder item with an empty ID and empty text becomes the selection.
            if (!Items.Any() && selected.Count == 1 && selected[0] == Guid.Empty)
            {
                selectedItem = new DataGridListItem(Guid.Empty, "");
            }
        }
        
        var row = Properties.GroupRow;
        var columns = ViewManager.GetColumns(UIConfiguration);
        var group = ViewManager.GetGroup(UIConfiguration);
        // Without a group or group filter, the result goes to DataGrid; otherwise it goes to
        // GroupedGrid. Both branches build the grid from the same arguments and wrap it the same
        // way.
        if (group == null || group.GroupFilter == null)
        {
            _updating = true;
            DataGrid = new AvaloniaTreeDataGrid(Properties, UIConfiguration.Sorting, columns.ToArray(), row, Items);
            if (selectedItem is not null)
                DataGrid.SelectedItem = selectedItem;
            // Invoke runs the swap synchronously on the UI thread, and _updating is cleared only
            // once the new content is in place.
            Dispatcher.UIThread.Invoke(() =>
            {
                ContentPanel.Content = new ScrollViewer()
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = DataGrid
                };
                _updating = false;
            });
        }
        else
        {
            using SingleUseFilter filter = new();
            // The group filter writes its settings into the short-lived filter, whose Property is
            // a comma-separated list of names. Each name is registered as a property of
            // DataGridListItem; for example, "Name,Status" registers two.
            group.GroupFilter?.Configure(filter);
            var fields = filter.Property.Split(',').Select(x =>
                GridHelpers.RegisterProperty(typeof(DataGridListItem), x)).ToList();
            _updating = true;
            GroupedGrid = new AvaloniaTreeDataGrid(Properties, UIConfiguration.Sorting, columns.ToArray(), row, Items);
            if (selectedItem is not null)
                GroupedGrid.SelectedItem = selectedItem;
            Dispatcher.UIThread.Invoke(() =>
            {
                ContentPanel.Content = new ScrollViewer()
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = GroupedGrid
                };
                _updating = false;
            });
        }
        //SearchText is called in the ctor.  
        SearchText = "";
    }

    #region Drag/Drop

    /// <summary>
    /// Returns a drop code: 2 in planning mode, 1 when a file drop onto a file property is allowed,
    /// and 0 for no drop. The checks run in order, so planning mode wins over pick-list mode, and
    /// row drags are refused before files are looked at.
    /// </summary>
    private int OnDragOver(DataGrid grid, DragAndDropArgs args)
    {
        if (Properties.PlanningMode) return 2; // Add/Reschedule jobs
        if (Properties.PickListMode) return 0; // Not active;

        // Dragging row from grids onto file system - not active as
        // we don't know to which the user wnats to drop
        if (args.ItemsArgs is not null) return 0;

        // Dragging files onto the grid - allows file upload via drag/drop
        if (args.FileArgs is not null)
        {
            // file drop work if the end points are the links or a specified property
            var normalized = grid.GetNormalizedX(args.FileArgs.Position.X);

            // First location to drop is on the header (add a blank row) or directly onto a property column
            if (normalized is null or DataGridColumn)
            {
                // Get the property
                IProperty? prop = null;
                if (normalized is DataGridTemplateColumn)
                {
                    // A template column takes its property from the selected row, so a drop over
                    // it needs a row to be selected; with none, there is no property.
                    prop = (grid.SelectedItem as DataGridListItem)?.Property;
                }
                else if (normalized is DataGridProperty dropCol)            
                    prop = dropCol.Property;

                // No drop if we have no property
                if (prop is null) return 0;

                // Only property and file control types accept files, and for those the wrapper's
                // Allowed flag decides. The file args' Item is expected to be a FileDropWrapper.
                if (prop.ControlType == PropertyControlType.Property || prop.ControlType == PropertyControlType.Files)
                    return ((FileDropWrapper)args.FileArgs.Item).Allowed ? 1 : 0;
            }

            return 0;
        }

        return 0;

    }

    /// <summary>
    /// Resolves the target property the same way as OnDragOver, but uses the column under the
    /// pointer only when the grid's current column belongs to the grid. Otherwise normalized is
    /// null, prop stays null and nothing is uploaded.
    /// </summary>
    private async void OnDrop(DataGrid grid, DragAndDropArgs args)
    {
        if (args.FileArgs is null) return;
        
        // The drop is ignored when IsDataGridType accepts the first column, so the grid is
        // expected to have at least one column.
        if (IsDataGridType(grid.Columns[0]))
        {
            return;
        }

        var files = ((FileDropWrapper)args.FileArgs.Item).Files.ToList();;
        var normalized = grid.Columns.Contains(grid.CurrentColumn) ? grid.GetNormalizedX(args.FileArgs.Position.X) : null;

        // First location to drop is on the header (add a blank row) or directly onto a property column
        if (normalized is null or DataGridColumn)
        {
            // Get the property
            IProperty? prop = null;
            if (normalized is DataGridTemplateColumn)
            {
                prop = (grid.SelectedItem as DataGridListItem)?.Property;
            }
            else if (normalized is DataGridProperty dropCol)
                prop = dropCol.Property;

            // Drop directly on to a file control property
            if (prop is not null && (prop.ControlType == PropertyControlType.Property || prop.ControlType == PropertyControlType.Files))
            {
                // Uploads the files to the named property of the selected row. Each result is
                // passed back to the UI thread and inserted or updated in the grid's items, and
                // the second callback does nothing.
                FileHelpers.UploadFiles(grid.SelectedItem as BaseObject, prop.Name, files, x =>
                    {
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            grid.DataItems.InsertOrUpdate(x);
                        });
                    },
                    () => { });
                return;
            }
        }
    }

    #endregion
    
    #region Filtering

    /// <summary>
    /// Splits lowerFilter on spaces and returns true when any word occurs in the item's searchable
    /// text, so the words are OR-ed: "bob open" matches "Open ticket". The caller must lowercase
    /// the filter; only the value side is lowercased here. An empty filter, or a double space,
    /// yields an empty word, which matches every value.
    /// </summary>
    public bool MatchesFilter(IPropertyValue item, IProperty property, string lowerFilter)
    {
        var lowerFilters = lowerFilter.Split(' ').Select(x => x.Trim()).ToArray();
        // A null value becomes empty text, which only an empty filter word matches.
        var search = item.Value ?? "";
        var up = property.GetIProperty();
        // Turns the raw value into display text by property type. The first matching branch wins,
        // and a type that matches no branch is searched by its raw value.
        if (up.DotNetType == typeof(Guid))
        {
            if (up.DotNetType == typeof(Guid))
            {
                // For Guid values, the name of the matching user or team is added in brackets
                // so the row can be found by that name.
                SearchResult results = DataManager.Search(item.Value);
                if (results.ContainsKeyType(typeof(EndUserSubset)) || results.ContainsKeyType(typeof(EndUser)))
                    search += $" ({DataManager.NameLookup(item.Value, typeof(EndUserSubset)).DisplayName})";
                else if (results.ContainsKeyType(typeof(Team)))
                    search += $" ({DataManager.NameLookup(item.Value, typeof(Team)).DisplayName})";
            }
        }
        else if (up.IsListProperty)
        {
            // For list properties the raw value is replaced by its description text.
            search = DataManager.GetEnumerableDescription(up.DotNetType, (string) item.Value);
        }
        else if ((up.HasInterface<IEnumerable>() && !typeof(string).IsAssignableTo(up.DotNetType)) || up.ControlType == PropertyControlType.Workflow)
        {
            // Collection and workflow values are stored as a JSON string array. Each entry becomes
            // its description for the property's only generic type, and the results are joined
            // with spaces. If deserialisation returns null, the raw value is kept.
            var values = NewtonsoftJson.Deserialize<string[]>((string)item.Value);
            if (values is not null)
                search = values.Join(" ", value => DataManager.GetDescription(up.GenericTypes.Single(), value));
        }
        else if (up.HasInterface<IPropertyValue>())
        {
            search = DataManager.GetFromObject<IPropertyValue>(item.Value).ValuetoString();
        }

        // Lowercasing after conversion lets descriptions and looked-up names match the lowercased
        // filter words without regard to case.
        search = search.ToLower();
        
        return lowerFilters.Any(x => search.Contains(x));
    }
    #endregion

    #region Ui Helpers

    /// <summary>
    /// The menu area shows the MenuBar built in the constructor.
    /// </summary>
    protected override object MenuContent() => MenuBar;

    public override void SetStatusText(string text)
    {
        // Status text is shown through the footer's searching display.
        DataGridFooter.OnSearching(text);
    }
    
    #endregion

    #region Printing

    /// <summary>
    /// Returns the control inside the current scroll viewer, which may be the plain or the grouped
    /// grid. With no scroll viewer in the panel it falls back to DataGrid.
    /// </summary>
    public Control GetPrintingContent() => (ContentPanel.Content as ScrollViewer)?.Content as Control ?? DataGrid;

    #endregion

}
