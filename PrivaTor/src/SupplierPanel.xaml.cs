/*
 * Supplier master/detail panel. The constructor loads per-user and global settings in parallel and
 * waits for both, then chooses the first detail tab based on product view rights. Setup applies
 * the saved split layout and refreshes every grid. Selecting suppliers stores the first selected
 * one and passes it to the visible detail tab through RefreshSubPage, which refreshes that tab
 * after a short timer. Settings edited from the toolbar are saved, then the page size is applied
 * to the products grid.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;


namespace PrivaTor;

public partial class SupplierPanel : UserControl, IPanel<Supplier>
{
    private SupplierPanelSettings _settings = new();
    private SupplierGlobalSettings _globalSettings = new SupplierGlobalSettings();

    public SupplierPanel()
    {
        // Load the settings asynchronously to speed up the initialisation of slower panels.
        var tasks = new Task[] {
            Task.Run(() => { _settings = new UserConfiguration<SupplierPanelSettings>().Load(true); }), 
            Task.Run(() => { _globalSettings = new GlobalConfiguration<SupplierGlobalSettings>().Load(true); } )
        };
        
        InitializeComponent();
        
        // Both loads replace the default settings objects, so they must finish before anything
        // reads them.
        Task.WaitAll(tasks);
        InitializeComponent();
        
        // Products starts as the selected tab only when the user can view SupplierProduct,
        // otherwise Contacts does.
        Products.Visibility = Security.CanView<SupplierProduct>() ? Visibility.Visible : Visibility.Collapsed;
        if (Products.Visibility == Visibility.Visible)
        {
            SupplierDetails.SelectedItem = Products;
        }
        else
        {
            SupplierDetails.SelectedItem = Contacts;
        }
    }

    public event DataModelUpdateEvent? OnUpdateDataModel;

    public bool IsReady { get; set; } = false;
    
    public void CreateToolbarButtons(IPanelHost host)
    {
        AccountsSetupActions.Standard(host);
        
        host.CreateSetupActionIfCanView<SupplierStatus>("Supplier Statuses", Lucide.settings, action =>
        {
            var window = new MasterList(typeof(SupplierStatus));
            window.ShowDialog();
        });
        
        host.CreateSetupActionIfCanView<SupplierCategory>("Supplier Categories", Lucide.warehouse, action =>
        {
            var window = new MasterList(typeof(SupplierCategory));
            window.ShowDialog();
        });
        
        host.CreateSetupSeparator();
        
        AccountsSetupActions.SupplierSpreadsheetTemplates(host);

        host.CreateSetupAction(new PanelAction()
        {
            Caption = "Supplier Settings", ImageSource = Lucide.warehouse, OnExecute = obj =>
            {
                var grid = new DynamicItemsListGrid<SupplierGlobalSettings>();
                // The settings are saved and applied only when the edit is accepted. The products
                // grid is reconfigured before Refresh so the new page size is used.
                if (grid.EditItems(new SupplierGlobalSettings[] { _globalSettings }))
                {
                    new GlobalConfiguration<SupplierGlobalSettings>().Save(_globalSettings);
                    SupplierProducts.Reconfigure(_globalSettings.ProductsPageSize);
                    Refresh();
                }
            }
        });
        
        
        
        PostUtils.CreateToolbarButtons(host, () => DataModel() as IDataModel<Supplier>, () => Suppliers.Refresh(false, true));
    }
    
    public string SectionName => "Suppliers";

    public DataModel DataModel(Selection selection = Selection.All)
    {
        // The model filters on the IDs of the rows chosen by selection. With no rows, the InList
        // gets an empty array.
        var ids = Suppliers.ExtractValues(x => x.ID, selection).ToArray();
        return new BaseDataModel<Supplier>(Filter<Supplier>.Where(x => x.ID).InList(ids));
    }

    public void Heartbeat(TimeSpan time)
    {
    }

    public void Refresh()
    {
        Suppliers.Refresh(false, true);
        // Only the tab currently shown is refreshed. Content that is not an ISupplierGrid is
        // ignored.
        RefreshSubPage(SupplierDetails.SelectedContent as ISupplierGrid);
    }

    public Dictionary<string, object[]> Selected()
    {
        return new Dictionary<string, object[]>()
        {
            { CoreUtils.EntityName(typeof(Supplier)), Suppliers.SelectedRows }
        };
    }

    public void Setup()
    {
        // The layout is applied before the first refresh so the supplier columns match the saved
        // view. The products page size is set before the products grid loads.
        SplitPanel.View = _settings.View;
        SplitPanel.Anchor = _settings.Anchor;
        SplitPanel.AnchorWidth = _settings.AnchorWidth;
        Suppliers.ColumnsTag = _settings.View == DynamicSplitPanelView.AnchorListOnlyColumn ? _settings.View.ToString() : "";
        Suppliers.Refresh(true, false);
        SupplierContacts.Refresh(true, false);
        SupplierProducts.Reconfigure(_globalSettings.ProductsPageSize);
        SupplierProducts.Refresh(true, false);
        SupplierSpreadsheets.Refresh(true, false);
    }

    public void Shutdown(CancelEventArgs cancel)
    {
    }

    private Supplier _supplier = new Supplier();
    /// <summary>
    /// Holds the last selected IDs so repeated selection events with the same rows don't trigger
    /// another detail refresh.
    /// </summary>
    private Guid[] _selectedIDs = [];

    private void RefreshSubPage(ISupplierGrid? grid)
    {
        if (grid is null) return;
        Logger.Send(LogType.Information, ClientFactory.UserID, $"SupplierPanel: RefreshSubPage({CoreUtils.EntityName(grid.GetType())})");
        
        // The supplier is set right away, and the reload is delayed 100 ms on the dispatcher
        // timer. The timer stops on its first tick, so it refreshes once. A grid that is not ready
        // yet gets a full refresh.
        grid.Supplier = _supplier;
        var timer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        timer.Tick += (o, e) =>
        {
            timer.Stop();
            grid.Refresh(!grid.IsReady, true);
        };
        timer.Start();
    }

    private void SplitPanel_OnChanged(object sender, DynamicSplitPanelSettings e)
    {
        _settings.View = SplitPanel.View;
        _settings.AnchorWidth = SplitPanel.AnchorWidth;
        new UserConfiguration<SupplierPanelSettings>().Save(_settings);

        // Only the column-only view uses its own columns tag, so switching between views reloads
        // the supplier columns only when the tag actually changes.
        var tag = _settings.View == DynamicSplitPanelView.AnchorListOnlyColumn ? _settings.View.ToString() : "";
        if (Suppliers.ColumnsTag != tag)
        {
            Suppliers.ColumnsTag = tag;
            Suppliers.Refresh(true);
        }
    }

    private void SupplierDetails_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0)
        {
            // Collapsed tabs, such as Products without view rights, are never refreshed.
            if (e.AddedItems[0] is TabItem { Visibility: Visibility.Visible } tabItem)
            {
                RefreshSubPage(tabItem.Content as ISupplierGrid);
            }
        }
    }

    private void Suppliers_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        // A null row set is treated as an empty selection.
        var ids = e.Rows?.Select(r => r.Get<SupplierProduct, Guid>(c => c.ID)).ToArray() ?? [];
        // The IDs are compared as a set, so order and duplicates don't count as a change.
        if (!new HashSet<Guid>(ids).SetEquals(_selectedIDs))
        {
            _selectedIDs = ids;
            var item = e.Rows?.FirstOrDefault();
            // Only the first selected row becomes the current supplier. An empty selection uses a
            // blank Supplier.
            _supplier = item?.ToObject<Supplier>() ?? new Supplier();
            Dispatcher.Invoke(() => RefreshSubPage(SupplierDetails.SelectedContent as ISupplierGrid));
        }
    }
}
