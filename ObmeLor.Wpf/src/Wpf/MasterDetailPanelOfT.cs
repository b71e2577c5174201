/*
 * Extends the master/detail shell with a typed master grid, a list of detail pages and per-user
 * persisted settings. Setup loads settings, installs the grid, builds the pages and creates a 100
 * ms timer, which Refresh starts. Grid selection, tab changes and split-panel changes don't update
 * the detail at once. Instead they set _lastselection, and Timer_Tick acts once that time is more
 * than 500 ms old, refreshing the selected page with the first selected master row and raising
 * OnUpdateDataModel. After every grid refresh, the saved MasterID restores the grid selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace ObmeLor.Wpf;

public abstract class
    MasterDetailPanel<TMaster, TMasterGrid, TSettings> : MasterDetailPanel, IPanel<TMaster>
    where TMaster : Entity, IRemotable, IPersistent, new()
    where TMasterGrid : DynamicDataGrid<TMaster>, new()
    where TSettings : BaseObject, IUserConfigurationSettings, IMasterDetailSettings, new()
{
    private readonly List<IMasterDetailPage<TMaster>> _pages =
        new List<IMasterDetailPage<TMaster>>();
    /// <summary>
    /// Created in Setup but left disabled until the first Refresh, so no tick happens before data
    /// is loaded.
    /// </summary>
    private DispatcherTimer? timer;
    /// <summary>
    /// Holds the data model source of the selected page as last published by Timer_Tick. It is null
    /// in Master view, which makes DataModel fall back to the selected master IDs.
    /// </summary>
    private IDataModelSource? _modelsource;
    /// <summary>
    /// Debounce marker read by Timer_Tick: MaxValue means nothing is pending, MinValue means act on
    /// the next tick, and DateTime.Now means act once 500 ms have passed.
    /// </summary>
    private DateTime _lastselection = DateTime.MaxValue;
    /// <summary>
    /// Tab index whose data model was last published; -1 forces the next Combined-view tick to
    /// publish again.
    /// </summary>
    private int _currentPage = -1;

    protected TSettings Settings { get; private set; } = new();

    protected MasterDetailPanel()
    {
        MasterGrid = new TMasterGrid();
        MasterGrid.OnSelectItem += MasterGrid_OnSelectItem;
        MasterGrid.BeforeRefresh += MasterGrid_BeforeRefresh;
        MasterGrid.AfterRefresh += MasterGrid_AfterRefresh;
    }

    public TMasterGrid MasterGrid { get; private set; }

    private void LoadSettings()
    {
        Settings = new UserConfiguration<TSettings>().Load();

        _splitPanel.AnchorWidth = Settings.AnchorWidth;
        _splitPanel.View = Settings.ViewType;

        AfterLoadSettings(Settings);
    }

    protected abstract void CreatePages();

    public void Setup()
    {
        // Settings must load first because GetMasterColumnsTag reads Settings.ViewType.
        LoadSettings();

        MasterGrid.ColumnsTag = GetMasterColumnsTag();

        _splitPanel.Master = MasterGrid;

        _splitPanel.MasterCaption = MasterCaption;
        _splitPanel.DetailCaption = DetailCaption;

        _header.Content = MasterCaption;

        CreatePages();

        timer = new DispatcherTimer();
        timer.Tick += Timer_Tick;
        timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
    }

    /// <summary>
    /// Adds the tab and creates the page only when isAllowed returns true, and returns null
    /// otherwise. TPage is built by reflection and needs a constructor that takes the
    /// DynamicTabItem.
    /// </summary>
    protected TPage? CreatePage<TPage>(Func<bool> isAllowed, string caption) where TPage : class, IMasterDetailPage<TMaster>
    {
        if (isAllowed())
        {
            var page = new DynamicTabItem
            {
                Header = caption
            };
            _tabControl.Items.Add(page);

            if (Activator.CreateInstance(typeof(TPage), page) is TPage newpage)
            {
                _pages.Add(newpage);
                newpage.OnUpdateDataModel += Page_OnUpdateDataModel;
                return newpage;
            }
        }

        return null;
    }

    private void Page_OnUpdateDataModel(string section, DataModel model)
    {
        OnUpdateDataModel?.Invoke(section, model);
    }

    protected TPage? CreatePage<TPage>(string caption) where TPage : class, IMasterDetailPage<TMaster>
    {
        return CreatePage<TPage>(() => true, caption);
    }

    public void Shutdown(CancelEventArgs cancel)
    {
        if (_master is not null)
        {
            _master.PropertyChanged -= Master_PropertyChanged;
        }

        // Stops at the first page that sets Cancel, leaving later pages and the timer as they are.
        foreach (var page in _pages)
        {
            page.Shutdown(cancel);
            if (cancel?.Cancel is true) return;
        }

        if (timer is not null)
        {
            timer.IsEnabled = false;
        }
    }

    public void Refresh()
    {
        // The first argument is true only while the timer exists but isn't running, as on the
        // first Refresh after Setup. Setting MinValue makes the next tick update the detail.
        MasterGrid.Refresh(timer?.IsEnabled is false, true);
        _lastselection = DateTime.MinValue;
        if (timer is not null)
        {
            timer.IsEnabled = true;
        }
    }

    public DataModel DataModel(Selection selection)
    {
        if (_modelsource is null)
        {
            // With no page source, the model is the master entity filtered to the IDs of the
            // grid's selected rows, whatever selection is passed.
            var ids = MasterGrid.ExtractValues(x => x.ID, Selection.Selected).ToArray();
            return new AutoDataModel<TMaster>(Filter<TMaster>.Where(x => x.ID).InList(ids));
        }

        return _modelsource.DataModel(selection);
    }

    public event DataModelUpdateEvent? OnUpdateDataModel;
    public bool IsReady { get; set; }

    #region SplitPanel

    public virtual string SectionName
    {
        get
        {
            // Reading this asks the selected page for its source, which for MasterDetailPanelPage
            // loads its panel if needed. With no selected page, it falls back to MasterColumnsTag.
            return SelectedPage?.DataModelSource()?.SectionName ?? MasterColumnsTag;
        }
    }

    public virtual void CreateToolbarButtons(IPanelHost host)
    {
        if (SelectedPage != null)
        {
            SelectedPage.CreateToolbarButtons(host);
        }
    }

    protected override void DoSplitPanelChanged()
    {
        // Saving first stores the new view in ViewType before the tag is derived from it. For
        // example, switching from Combined to Master turns 'X:Combined' into 'X:Master', which
        // reloads the grid and schedules a detail update about 500 ms later.
        SaveSettings();
        var columnsKey = GetMasterColumnsTag();
        if (!string.Equals(MasterGrid.ColumnsTag, columnsKey))
        {
            MasterGrid.ColumnsTag = columnsKey;
            MasterGrid.Refresh(true, true);
            _lastselection = DateTime.Now;
        }
    }

    private string GetMasterColumnsTag()
    {
        // Combined and every other non-Master view share the ':Combined' column layout.
        if (Settings.ViewType != DynamicSplitPanelView.Master)
        {
            return MasterColumnsTag + ":Combined";
        }

        return MasterColumnsTag + ":Master";
    }

    #endregion

    #region Tabslider

    /// <summary>
    /// Null when the selected tab has no page, such as when no tab is selected.
    /// </summary>
    protected IMasterDetailPage<TMaster>? SelectedPage =>
        _pages.FirstOrDefault(x => x.Tab == _tabControl.SelectedTab);

    public Dictionary<string, object[]> Selected()
    {
        // Without a page, the selection is reported as the master grid's selected rows, keyed by
        // the master entity name.
        if (SelectedPage == null)
        {
            return new Dictionary<string, object[]>
            {
                {
                    CoreUtils.EntityName(typeof(TMaster)),
                    MasterGrid.SelectedRows
                }
            };
        }
        else
        {
            return SelectedPage.Selected();
        }
    }

    public void Heartbeat(TimeSpan time)
    {
        SelectedPage?.Heartbeat(time);
    }

    protected override void DoPagesChanged()
    {
        _lastselection = DateTime.MinValue;
    }

    #endregion

    #region Detail Selection

    private TMaster? _master;
    private CoreRow? _row;
    private bool _masterGridRefreshing;

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // Skips while the grid refreshes. Resetting the marker to MaxValue makes each scheduled
        // update run once.
        if (_lastselection < DateTime.Now.AddMilliseconds(-500.0) && !_masterGridRefreshing)
        {
            _lastselection = DateTime.MaxValue;

            // If we're in Master mode, then update the tabslider's data model, that's it!
            if (_splitPanel.View == DynamicSplitPanelView.Master)
            {
                // Clearing the source and page index makes the next Combined-view tick publish the
                // page's model again.
                _modelsource = null;
                _currentPage = -1;
                OnUpdateDataModel?.Invoke(SectionName,
                    DataModel(Selection.All));
                return;
            }

            _row = MasterGrid.SelectedRows.FirstOrDefault();
            if (_master is not null)
            {
                _master.PropertyChanged -= Master_PropertyChanged;
            }

            // With no selected row, an empty TMaster is passed to the page. Hooking
            // PropertyChanged lets edits made by pages reach the grid row.
            _master = _row?.ToObject<TMaster>() ?? new TMaster();
            _master.PropertyChanged += Master_PropertyChanged;
            var modsource = SelectedPage?.Refresh(_master);

            // The model is published only when the tab changed since the last publish; a new
            // master row on the same tab refreshes the page without raising OnUpdateDataModel.
            if (_tabControl.SelectedIndex != _currentPage)
            {
                if (modsource != null)
                {
                    _modelsource = modsource;
                    OnUpdateDataModel?.Invoke(modsource.SectionName,
                        modsource.DataModel(Selection.All));
                }

                _currentPage = _tabControl.SelectedIndex;
            }
        }
    }

    private void Master_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_row is not null && _master is not null)
        {
            MasterGrid.UpdateRow(_row, _master, true);
        }
    }

    #endregion

    #region Persistent Selection

    private void MasterGrid_BeforeRefresh(object sender, BeforeRefreshEventArgs args)
    {
        _masterGridRefreshing = true;
    }

    private void MasterGrid_AfterRefresh(object sender, AfterRefreshEventArgs args)
    {
        // Reselects the row whose ID matches the saved MasterID, or clears the selection when it
        // is Guid.Empty. The refreshing flag is still set, so any selection event raised here
        // neither saves settings nor schedules an update.
        MasterGrid.SelectedRows = Settings.MasterID == Guid.Empty
            ? Array.Empty<CoreRow>()
            : MasterGrid.Data.Rows.Where(r =>
                r.Get<TMaster, Guid>(c => c.ID) == Settings.MasterID).ToArray();

        _masterGridRefreshing = false;
    }

    private void MasterGrid_OnSelectItem(object? sender, DynamicGridSelectionEventArgs e)
    {
        if (_master is not null)
        {
            _master.PropertyChanged -= Master_PropertyChanged;
        }

        // Dropping the old master and row stops Master_PropertyChanged from writing into a row
        // that is no longer selected; Timer_Tick binds them again.
        _master = null;
        _row = null;

        if (!_masterGridRefreshing)
        {
            _lastselection = DateTime.Now;
            SaveSettings();
        }
    }

    /// <summary>
    ///     Save the settings. Derived classes should call this when the panel closes.
    /// </summary>
    protected void SaveSettings()
    {
        // The subclass hook runs before the base fields are written, so it can't change
        // AnchorWidth, ViewType or MasterID. MasterID becomes Guid.Empty when nothing is selected.
        BeforeSaveSettings(Settings);
        Settings.AnchorWidth = _splitPanel.AnchorWidth;
        Settings.ViewType = _splitPanel.View;
        Settings.MasterID = MasterGrid.SelectedRows.FirstOrDefault()?.Get<TMaster, Guid>(x => x.ID) ?? Guid.Empty;
        new UserConfiguration<TSettings>().Save(Settings);
    }

    /// <summary>
    /// Called at the end of LoadSettings, after the split panel's width and view have been applied.
    /// </summary>
    protected abstract void AfterLoadSettings(TSettings settings);

    protected abstract void BeforeSaveSettings(TSettings settings);

    #endregion

    #region TAG/Caption

    protected abstract string MasterColumnsTag { get; }

    #endregion
}
