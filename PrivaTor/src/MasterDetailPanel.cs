/*
 * Builds a panel with a grid of master records beside tabs of detail pages, keeping view mode,
 * split width and the chosen master ID in per-user settings. Setup must run first: it loads the
 * settings, configures the split panel and grid, lets the subclass add pages, selects the first
 * tab and fills the grid. Picking a grid row sets the master and refreshes the page in view, and
 * switching tabs refreshes the newly shown page with that same master. Split changes save the
 * settings at once, and shutdown saves them only if no page cancels it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    /// <summary>
    /// A panel that lists master records in a grid beside a tab control of detail pages, each page
    /// showing the selected master. The split view, its width and the selected master are kept in
    /// the user's TSettings.
    /// </summary>
    public abstract class MasterDetailPanel<TMaster, TGrid, TSettings> : UserControl, IPanel<TMaster>
        where TMaster : Entity, IRemotable, IPersistent, new()
        where TGrid : DynamicDataGrid<TMaster>, new()
        where TSettings : BaseObject, IUserConfigurationSettings, IMasterDetailSettings, new()
    {
        /// <summary>
        /// Protected so subclasses can read the split state, for example in DoSplitPanelChanged.
        /// </summary>
        protected readonly DynamicSplitPanel _splitPanel;

        protected readonly TGrid MasterGrid;

        private readonly DynamicTabControl _tabs = new();

        /// <summary>
        /// Kept in step with _tabs.Items, since CreatePage adds a tab and its page together and
        /// CurrentPage finds a page by its tab.
        /// </summary>
        private readonly List<IMasterDetailPage<TMaster>> _pages = new();

        /// <summary>
        /// Replaced by the loaded settings in Setup, so anything written here before then is not
        /// kept.
        /// </summary>
        private TSettings _settings = new();

        /// <summary>
        /// Null whenever the grid has no selected row.
        /// </summary>
        private TMaster? _master;

        protected abstract string MasterCaption { get; }

        protected abstract string DetailCaption { get; }

        /// <summary>Keys the saved column layout of the master grid.</summary>
        protected abstract string MasterColumnsTag { get; }

        protected MasterDetailPanel()
        {
            MasterGrid = new TGrid();
            MasterGrid.OnSelectItem += (o, e) =>
            {
                // Only the first selected row becomes the master: with three rows selected the
                // first is used, and with none the master is null and MasterID becomes Guid.Empty.
                _master = e.Rows?.FirstOrDefault()?.ToObject<TMaster>();
                _settings.MasterID = _master?.ID ?? Guid.Empty;
                // Dispatcher.Invoke runs the page refresh on the UI thread and waits for it,
                // whatever thread raised the selection event.
                Dispatcher.Invoke(RefreshPage);
            };
            _tabs.SelectionChanged += (o, e) =>
            {
                // Selection changes of controls inside a page bubble up to here too.
                if (e.OriginalSource == _tabs)
                    RefreshPage();
            };
            _splitPanel = new DynamicSplitPanel { Master = MasterGrid, Detail = _tabs };
            // Every view or width change is saved immediately, before the subclass hook runs.
            _splitPanel.OnChanged += (o, e) =>
            {
                _settings.ViewType = _splitPanel.View;
                _settings.AnchorWidth = _splitPanel.AnchorWidth;
                SaveSettings();
                DoSplitPanelChanged();
            };
            Content = _splitPanel;
        }

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public string SectionName => MasterCaption;

        /// <summary>Adds the detail pages, in tab order, through CreatePage.</summary>
        protected abstract void CreatePages();

        protected abstract void AfterLoadSettings(TSettings settings);

        protected abstract void BeforeSaveSettings(TSettings settings);

        protected virtual void DoSplitPanelChanged()
        {
        }

        protected IMasterDetailPage<TMaster>? CreatePage<TPage>(string caption)
            where TPage : class, IMasterDetailPage<TMaster>
            => CreatePage<TPage>(() => true, caption);

        /// <summary>
        /// Adds a tab holding a new TPage when canCreate allows it; otherwise there is no page and
        /// null is returned.
        /// </summary>
        protected IMasterDetailPage<TMaster>? CreatePage<TPage>(Func<bool> canCreate, string caption)
            where TPage : class, IMasterDetailPage<TMaster>
        {
            // canCreate is checked once, when the page is added, not again later.
            if (!canCreate())
                return null;
            var tab = new DynamicTabItem { Header = caption };
            // TPage needs a public constructor taking a DynamicTabItem; without one Activator
            // throws at runtime.
            var page = (TPage)Activator.CreateInstance(typeof(TPage), tab)!;
            // Re-raises page model updates as this panel's event, and does nothing when no one
            // subscribes.
            page.OnUpdateDataModel += (section, model) => OnUpdateDataModel?.Invoke(section, model);
            _tabs.Items.Add(tab);
            _pages.Add(page);
            return page;
        }

        /// <summary>
        /// Matches each page's tab by reference to the selected tab; null when no tab is selected.
        /// </summary>
        private IMasterDetailPage<TMaster>? CurrentPage =>
            _pages.FirstOrDefault(x => x.Tab == _tabs.SelectedItem);

        private void RefreshPage()
        {
            CurrentPage?.Refresh(_master);
        }

        private void SaveSettings()
        {
            // Lets the subclass copy its own values into the settings before they are written.
            BeforeSaveSettings(_settings);
            new UserConfiguration<TSettings>().Save(_settings);
        }

        public void Setup()
        {
            _settings = new UserConfiguration<TSettings>().Load();
            _splitPanel.MasterCaption = MasterCaption;
            _splitPanel.DetailCaption = DetailCaption;
            _splitPanel.View = _settings.ViewType;
            _splitPanel.AnchorWidth = _settings.AnchorWidth;
            MasterGrid.ColumnsTag = MasterColumnsTag;
            // Runs before CreatePages, so loaded settings are available to canCreate checks and
            // page constructors.
            AfterLoadSettings(_settings);
            CreatePages();
            // Selecting the first tab goes through the SelectionChanged handler, so that page
            // refreshes with the current master.
            if (_tabs.Items.Count > 0)
                _tabs.SelectedIndex = 0;
            MasterGrid.Refresh(true, false);
            IsReady = true;
        }

        public void Refresh()
        {
            MasterGrid.Refresh(false, true);
        }

        public void Shutdown(CancelEventArgs cancel)
        {
            // Pages are asked in creation order; the first to set Cancel stops the loop, so later
            // pages are not asked and the settings are not saved.
            foreach (var page in _pages)
            {
                page.Shutdown(cancel);
                if (cancel.Cancel)
                    return;
            }
            SaveSettings();
        }

        public void Heartbeat(TimeSpan time)
        {
            // Every page gets the heartbeat, not only the one in view.
            foreach (var page in _pages)
                page.Heartbeat(time);
        }

        public virtual void CreateToolbarButtons(IPanelHost host)
        {
            // Toolbar buttons come only from the page in view; with no page selected none are
            // added.
            CurrentPage?.CreateToolbarButtons(host);
        }

        /// <summary>The selected masters, and what the open page has selected.</summary>
        public Dictionary<string, object[]> Selected()
        {
            // The master grid's selected rows are keyed by the entity name of TMaster.
            var result = new Dictionary<string, object[]>
            {
                { CoreUtils.EntityName(typeof(TMaster)), MasterGrid.SelectedRows }
            };
            // Page entries are copied over the master entry, so a page reporting the same key
            // replaces the grid's rows.
            foreach (var (key, value) in CurrentPage?.Selected() ?? new Dictionary<string, object[]>())
                result[key] = value;
            return result;
        }

        public DataModel DataModel(Selection selection)
        {
            // The model is filtered to the IDs of the rows that the given selection covers in the
            // master grid.
            var ids = MasterGrid.ExtractValues(x => x.ID, selection).ToArray();
            return new BaseDataModel<TMaster>(FilterBuilder.InList<TMaster, Guid>(Filter<TMaster>.Where(x => x.ID), ids));
        }
    }
}
