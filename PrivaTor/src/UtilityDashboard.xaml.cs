/*
 * Shows a set of user dashboards as tabs, each built on a form-design grid whose layout string is
 * stored in per-user settings under the tab's header. Setup only creates the tabs; a dashboard's
 * grid and widget panels are built the first time its tab is selected, and leaving a tab saves its
 * layout and shuts its panels down. When a grid needs a widget, OnCreateElement closes the generic
 * CreateElement over the element's widget and properties types by reflection, and the resulting
 * container's panel is registered for later refresh and shutdown. Element types are found once by
 * scanning entity types and are filtered by security tokens, while favourites and custom
 * dashboards come from user and global configuration. Two dictionaries hold the shared state:
 * _dashboards maps headers to built grids and _panels maps each grid to its live panels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.WPF.Themes;
using PRS.Shared;
using PrivaTor.Dashboards;
using Image = System.Windows.Controls.Image;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for UtilityDashboard.xaml
    /// </summary>
    public partial class UtilityDashboard : UserControl, IBasePanel
    { 
        /// <summary>
        /// Describes one discovered dashboard element type: the element class, the widget, group
        /// and properties types taken from the generic arguments of its DashboardElement&lt;,,&gt;
        /// base, and the security token types that must all be allowed before the element is
        /// offered.
        /// </summary>
        public class WidgetDashboardElement
        {
            public Type DashboardElement { get; set; }
            public Type Widget { get; set; }
            public Type Group { get; set; }
            public Type Properties { get; set; }
            public string GroupCaption { get; set; }
            public string WidgetCaption { get; set; }
            public Type[] SecurityTokens { get; set; }
            
            public WidgetDashboardElement(Type dashboardElement, Type widget, Type group, Type properties, Type[] securityTokens)
            {
                DashboardElement = dashboardElement;
                Widget = widget;
                Group = group;
                Properties = properties;
                SecurityTokens = securityTokens;
                // Captions are worked out once here, from a Caption attribute when the type has
                // one, otherwise from the neatified type name.
                GroupCaption = GetCaption(group);
                WidgetCaption = GetCaption(widget);
            }
        }

        /// <summary>
        /// Tab headers double as dashboard names and as keys into both _dashboards and
        /// _settings.Dashboards; this is null when no tab is selected.
        /// </summary>
        private string? CurrentDashboardName => DashboardsTab.SelectedTab?.Header?.ToString();
        
        /// <summary>
        /// Also null when the selected tab's dashboard has not been built yet, because grids only
        /// exist once their tab has been shown.
        /// </summary>
        private DynamicFormDesignGrid? CurrentDashboard => CurrentDashboardName == null ? null : _dashboards.GetValueOrDefault(CurrentDashboardName);
        
        /// <summary>
        /// Holds only built grids; a name that is missing here has just a saved layout string in
        /// _settings.Dashboards.
        /// </summary>
        private readonly Dictionary<string, DynamicFormDesignGrid> _dashboards = new();
        /// <summary>
        /// CreateElement adds each widget's panel to its grid's list. An empty list after
        /// ShutdownDashboard marks the grid as shut down, which makes the next selection rebuild
        /// it.
        /// </summary>
        private readonly Dictionary<DynamicFormDesignGrid, List<ICorePanel>> _panels = new();

        /// <summary>
        /// Static, so the scan in GetDashboardElements runs once and every instance shares the
        /// result.
        /// </summary>
        private static List<WidgetDashboardElement>? _dashboardElements;

        #region UI
        
        public UtilityDashboard()
        {
            InitializeComponent();
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
            // The toolbar button is only created when CanManageCustomDashboards is allowed.
            host.CreateSetupActionIf<CanManageCustomDashboards>("Manage Custom Dashboards", (System.Windows.Media.ImageSource?)null, ManageCustomDashboards_Click);
        }

        private void ManageCustomDashboards_Click(PanelAction action)
        {
            // The grid edits the loaded CustomDashboards list in place, so saving this same
            // settings object afterwards stores the edits; a cancelled dialog leaves the stored
            // settings untouched.
            var config = new GlobalConfiguration<GlobalUtilityDashboardSettings>();
            var settings = config.Load(true);
            var grid = new CustomDashboardDefinitionGrid()
            {
                Items = settings.CustomDashboards
            };
            grid.Refresh(true, true);
            var window = new DynamicContentDialog(grid, true)
            {
                Title = "Manage Custom Dashboards",
                CanSave = true
            };
            
            if (window.ShowDialog() == true)
            {
                config.Save(settings);
                // Rebuilds the element palette of every built grid so that added, renamed or
                // removed custom dashboards show up straight away.
                UpdateCustomDashboardList();
            }
        }

        /// <summary>
        /// Per-user state: saved layouts by dashboard name, the selected tab index and the user's
        /// own favourites. Setup replaces it with the loaded copy.
        /// </summary>
        private UtilityDashboardSettings _settings = new UtilityDashboardSettings();

        private void SaveSettings()
        {
            var config = new UserConfiguration<UtilityDashboardSettings>();
            config.Save(_settings);
        }

        #endregion
        
        #region IBasePanel
        
        public event DataModelUpdateEvent? OnUpdateDataModel;

        public bool IsReady { get; set; } = false;

        public string SectionName => "Utility Dashboard";

        public DataModel DataModel(Selection selection)
        {
            return new EmptyDataModel();
        }

        /// <summary>
        /// Loads the user's settings and seeds a single blank dashboard when none are saved, so
        /// there is always at least one tab. Only the tab headers are created here; each grid is
        /// built when its tab is selected.
        /// </summary>
        public void Setup()
        {
            var config = new UserConfiguration<UtilityDashboardSettings>();
            _settings = config.Load(true);
            if (_settings.Dashboards.Count == 0)
            {
                // An empty layout string makes CreateForm produce a 3 by 3 grid of equal cells,
                // whose saved layout becomes the seed.
                _settings.Dashboards["New Dashboard"] = CreateForm("").SaveLayout();
            }
                
            foreach(var header in _settings.Dashboards.Keys)
                CreateTab(header);
            // The stored index is only applied when it is below the tab count, so a stale index
            // from a longer tab list is ignored.
            if (_settings.Selected >= -1 && _settings.Selected < DashboardsTab.Items.Count)
                DashboardsTab.SelectedIndex = _settings.Selected;
        }

        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>();
        }

        public void Heartbeat(TimeSpan time)
        {
            
        }

        /// <summary>
        /// Only the visible dashboard is refreshed; the others get refreshed when their tabs are
        /// next selected.
        /// </summary>
        public void Refresh()
        {
            var name = CurrentDashboardName;
            if (name != null)
                RefreshDashboard(name);
        }

        /// <summary>
        /// Saves the layout and shuts down the panels of every built dashboard. Each dashboard gets
        /// its own CancelEventArgs inside ShutdownDashboard, so a panel that cancels only stops the
        /// remaining panels of that dashboard.
        /// </summary>
        public void Shutdown(CancelEventArgs cancel)
        {
            foreach (var (name, grid) in _dashboards)
            {
                ShutdownDashboard(name, grid);
            }

            _panels.Clear();
        }
        #endregion

        #region Favourites
        
        /// <summary>
        /// Yields the user's favourites first, then the global ones. Global settings are loaded
        /// only when enumeration gets past the user list, and again on each new enumeration.
        /// </summary>
        private IEnumerable<DashboardFavourite> GetFavourites()
        {
            foreach (var favourite in _settings.Favourites)
                yield return favourite;

            var globalConfig = new GlobalConfiguration<GlobalUtilityDashboardSettings>();
            var globalSettings = globalConfig.Load(false);
            
            foreach (var favourite in globalSettings.Favourites)
                yield return favourite;
        }
        
        /// <summary>
        /// Both kinds of favourite are edited in one grid and then split again by IsGlobal. Rows
        /// deleted in the grid are gone from the list, so they drop out of both saved lists.
        /// </summary>
        private void ManageFavourites_Click()
        {
            var favourites = GetFavourites().ToList();

            var grid = new DynamicItemsListGrid<DashboardFavourite>()
            {
                Items = favourites
            };
            grid.Reconfigure(o =>
            {
                o.DeleteRows = true;
                o.EditRows = true;
                o.MultiSelect = true;
            });
            grid.OnCustomiseEditor += FavouritesGrid_OnCustomiseEditor;
            
            var window = DynamicGridUtils.CreateGridWindow("Manage Favourites", grid);
            window.ShowDialog();
            
            _settings.Favourites = favourites.Where(x => x.IsGlobal == false).ToList();
            SaveSettings();

            // Without CanSetGlobalDashboardFavourites the global list is not written, so global
            // rows deleted or edited by such a user stay as they were.
            if (Security.IsAllowed<CanSetGlobalDashboardFavourites>())
            {
                var globalConfig = new GlobalConfiguration<GlobalUtilityDashboardSettings>();
                var globalSettings = globalConfig.Load(true);
                globalSettings.Favourites = favourites.Where(x => x.IsGlobal == true).ToList();
                globalConfig.Save(globalSettings);
            }
        }

        private void FavouritesGrid_OnCustomiseEditor(IDynamicEditorForm sender, DashboardFavourite[] items, DynamicGridColumn column, BaseEditor editor)
        {
            // Users without the global-favourites permission see IsGlobal as read-only, so they
            // cannot move a favourite into the global list.
            if (column.ColumnName == "IsGlobal")
                editor.Editable = Security.IsAllowed<CanSetGlobalDashboardFavourites>() ?  Editable.Inherit : Editable.Disabled;
        }

        private void SaveAsFavourite_Click(string dashboardName)
        {
            // Takes the live layout from the built grid when there is one, so unsaved design
            // changes are captured; for a tab never opened it falls back to the stored layout
            // string.
            var layout = _dashboards.GetValueOrDefault(dashboardName)?.Form.SaveLayout() ?? _settings.Dashboards[dashboardName];
            _settings.Favourites.Add(new DashboardFavourite()
            {
                Name = dashboardName,
                Layout = layout
            });
            SaveSettings();
        }

        private void LoadFavourite_Click(DashboardFavourite favourite)
        {
            // Avoids a name clash with an existing dashboard, e.g. loading favourite "Sales" while
            // "Sales" exists creates "Sales (1)".
            var name = CreateNewTabName(favourite.Name);
            _settings.Dashboards[name] = favourite.Layout;
            SaveSettings();
            var tab = CreateTab(name);
            DashboardsTab.SelectedItem = tab;
        }
        
        #endregion
        
        #region Tabs

        /// <summary>
        /// Adds a design-mode toggle at the end of the tab's menu and inserts favourites, "Manage
        /// Favourites" and "Save as Favourite" at the top. It acts on the selected tab, whose
        /// dashboard must already be built for the _dashboards lookup.
        /// </summary>
        private void Tab_OnContextMenuOpening(object? sender, DynamicTabItemContextMenuEventArgs args)
        {
            if (DashboardsTab.SelectedItem is not DynamicTabItem tab) return;
            var header = tab.Header?.ToString();
            if (string.IsNullOrEmpty(header)) return;

            var grid = _dashboards[header];
            
            var menu = args.Menu;
            
            menu.AddSeparatorIfNeeded();
            
            {
                // True means the grid is currently interactive, so the item offers to enter design
                // mode.
                var design = grid.Mode == FormMode.Interact;
                menu.Items.Add(new MenuItem()
                {
                    Header = design ? "Design Mode" : "Close Design Mode",
                    Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(() =>
                    {
                        // Leaving design mode returns the grid to interaction and saves its new
                        // layout. Entering it first shuts down the widget panels, which also saves
                        // the current layout.
                        if (grid.Mode == FormMode.Design)
                        {
                            grid.Mode = FormMode.Interact;
                            SaveCurrentDashboard();
                            DashboardsTab.ChangedCommand.Execute(null);
                        }
                        else
                        {
                            ShutdownDashboard();
                            grid.Mode = FormMode.Design;
                        }
                    }),
                    Icon = new Image()
                    {
                        Source = design ? ObmeLor.WPF.Lucide.pencil : ObmeLor.WPF.Lucide.circle_x,
                    }
                });
            }
            
            // Counts the items inserted at the top of the menu so each new item lands after the
            // previous one and ahead of the menu's existing items.
            int index = 0;

            var favourites = GetFavourites().ToList();
            if (favourites.Any())
            {
                foreach (var favourite in favourites)
                {
                    // Each favourite opens as a new tab rather than replacing the current
                    // dashboard.
                    menu.AddItem(favourite.Name, null, () => LoadFavourite_Click(favourite), index: index++);
                }
                
                menu.AddMenuSeparatorIfNeeded(index++);
                
                menu.AddItem("Manage Favourites", null, ManageFavourites_Click, index: index++);
            }
            
            menu.AddItem("Save as Favourite", null, () => SaveAsFavourite_Click(header), index: index++);
            // Separates the inserted block from the items already in the menu.
            menu.Items.Insert(index++, new Separator());
        }

        /// <summary>
        /// Drops the closed dashboard's grid and its saved layout. If that was the last one, a
        /// fresh blank dashboard tab is added so the control never ends up empty.
        /// </summary>
        private void Tab_OnCloseTab(object? sender, DynamicTabControlEventArgs args)
        {
            var name = args.TabItem.Header?.ToString();
            if (name == null) return;

            _dashboards.Remove(name);
            _settings.Dashboards.Remove(name);

            if (!_settings.Dashboards.Any())
            {
                var tabItem = new DynamicTabItem();
                InitializeNewDashboardTab(tabItem);
                DashboardsTab.Items.Add(tabItem);
                return;
            }

            DashboardsTab.ChangedCommand.Execute(null);
        }

        /// <summary>
        /// Moves the dashboard to its new name in both dictionaries. The old key is removed before
        /// deduplication, so renaming a tab to its own name keeps that name, while a clash with
        /// another tab gets a numbered suffix written back into the event args.
        /// </summary>
        private void Tab_OnTabRenamed(object? sender, DynamicTabItemRenamedEventArgs args)
        {
            var layout = _settings.Dashboards[args.OldName];
            _settings.Dashboards.Remove(args.OldName);
            args.NewName = CreateNewTabName(args.NewName);
            if (_dashboards.TryGetValue(args.OldName, out var value))
            {
                _dashboards.Remove(args.OldName);
                _dashboards[args.NewName] = value;
                // A built grid's live layout is stored, so design changes made since the last save
                // carry over to the new name.
                _settings.Dashboards[args.NewName] = value.Form.SaveLayout();
            }
            else
            {
                _settings.Dashboards[args.NewName] = layout;
            }
        }

        private void InitializeTab(DynamicTabItem tab)
        {
            tab.CanClose = true;
            tab.OnCloseTab += Tab_OnCloseTab;
            tab.CanRename = true;
            tab.OnTabRenamed += Tab_OnTabRenamed;
            tab.OnContextMenuOpening += Tab_OnContextMenuOpening;
        }

        /// <summary>
        /// Appends a counter to the base name until it is unused, e.g. "New Dashboard", then "New
        /// Dashboard (1)", "New Dashboard (2)"; the suffix is always applied to the original name,
        /// never stacked.
        /// </summary>
        private string CreateNewTabName(string name)
        {
            string newName = name;
            int count = 1;
            while (TabNameExists(newName))
            {
                newName = $"{name} ({count})";
                count++;
            }

            return newName;
        }

        /// <summary>
        /// Checks the saved layouts, which include dashboards whose tabs have not been built yet.
        /// </summary>
        private bool TabNameExists(string name)
        {
            return _settings.Dashboards.ContainsKey(name);
        }
        
        private DynamicTabItem CreateTab(string header)
        {
            var tabItem = new DynamicTabItem
            {
                Header = header,
            };
            InitializeTab(tabItem);
            DashboardsTab.Items.Add(tabItem);
            return tabItem;
        }

        /// <summary>
        /// Gives a tab created by the tab control a unique name and a blank 3 by 3 layout, and
        /// saves the settings straight away; the grid itself is built once the tab is selected.
        /// </summary>
        private void InitializeNewDashboardTab(DynamicTabItem tab)
        {
            var header = CreateNewTabName("New Dashboard");
            _settings.Dashboards[header] = CreateForm("").SaveLayout();
            DashboardsTab.ChangedCommand.Execute(null);
            SaveSettings();
            tab.Header = header;
            InitializeTab(tab);
        }

        private void DashboardsTab_OnOnCreateTab(object? sender, DynamicTabControlEventArgs args)
        {
            InitializeNewDashboardTab(args.TabItem);
        }

        /// <summary>
        /// Bubbled SelectionChanged events from selectors inside a dashboard are ignored through
        /// the OriginalSource check. The tab being left is shut down (saving its layout) before the
        /// new tab is built, rebuilt or refreshed.
        /// </summary>
        private void DashboardsTab_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != DashboardsTab)
                return;
            if (e.AddedItems.Count == 0) return;
            if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is DynamicTabItem oldTab
                && oldTab.Header is string oldName && _dashboards.TryGetValue(oldName, out var oldGrid))
                ShutdownDashboard(oldName, oldGrid);
            if (e.AddedItems[0] is DynamicTabItem tab)
            {
                var name = tab.Header as string;
                // Dashboards are built lazily on first selection. After that the tab keeps its
                // content and only the panels are refreshed, unless they were shut down, in which
                // case the dashboard is rebuilt from its saved layout.
                if (tab.Content == null)
                    tab.Content = CreateDashboard(name!, _settings.Dashboards[name!]);
                else if (_dashboards.TryGetValue(name!, out var shown) && _panels.TryGetValue(shown, out var live) && live.Count == 0)
                {
                    _panels.Remove(shown);
                    tab.Content = CreateDashboard(name!, _settings.Dashboards[name!]);
                }
                else
                    RefreshDashboard(name!);

                // While IsReady is false, as during Setup, selecting a tab does not overwrite the
                // stored selected index.
                if (IsReady)
                {
                    _settings.Selected = DashboardsTab.Items.IndexOf(tab);
                    DashboardsTab.ChangedCommand.Execute(null);
                }
            }
        }

        private void DashboardsTab_OnOnTabsChanged(object? sender, EventArgs args)
        {
            SaveSettings();
        }

        #endregion

        #region Dashboard

        /// <summary>
        /// The layout always goes into the in-memory settings, but is only written to user
        /// configuration once IsReady is true.
        /// </summary>
        private void SaveDashboard(string name, DynamicFormDesignGrid grid)
        {
            _settings.Dashboards[name] = grid.Form.SaveLayout();

            if (IsReady)
                SaveSettings();
        }

        private void SaveCurrentDashboard()
        {
            var name = CurrentDashboardName;
            if (name == null)
                return;
            var grid = CurrentDashboard;
            if (grid == null)
                return;

            SaveDashboard(name, grid);
        }

        /// <summary>
        /// Saves the layout, then shuts down each panel in order. If a panel sets Cancel the method
        /// returns with the list untouched, so the grid does not count as shut down and is not
        /// rebuilt on its next selection.
        /// </summary>
        private void ShutdownDashboard(string name, DynamicFormDesignGrid grid)
        {
            SaveDashboard(name, grid);

            var cancel = new CancelEventArgs();
            foreach (var element in _panels[grid])
            {
                element.Shutdown(cancel);
                if (cancel.Cancel) return;
            }

            // Clearing rather than removing the list is what marks the grid as shut down for
            // DashboardsTab_OnSelectionChanged.
            _panels[grid].Clear();
        }

        private void ShutdownDashboard()
        {
            var name = CurrentDashboardName;
            if (name == null)
                return;
            var grid = CurrentDashboard;
            if (grid == null)
                return;

            ShutdownDashboard(name, grid);
        }

        /// <summary>
        /// Does nothing for dashboards that have not been built; built ones refresh each of their
        /// registered panels.
        /// </summary>
        private void RefreshDashboard(string name)
        {
            if (!_dashboards.ContainsKey(name)) return;
            var grid = _dashboards[name];
            if (_panels.ContainsKey(grid))
            {
                foreach (var panel in _panels[grid])
                {
                    panel.Refresh();
                }
            }
        }
        
        #endregion

        #region Create Element

        /// <summary>
        /// Called only through reflection from OnCreateElement. The caption for a custom element is
        /// the name of the custom dashboard with matching DashboardID in global settings; for
        /// others it is the widget caption of the element type, with "Unknown Dashboard" when no
        /// match is found.
        /// </summary>
        private FrameworkElement CreateElement<TWidget, TProperties>(DynamicFormDesignGrid grid, DFLayoutElement<TProperties> element)
            where TWidget: FrameworkElement, IDashboardWidget<TProperties>, new()
            where TProperties : IConfigurationSettings, IDashboardProperties, new()
        {
            if (!_panels.ContainsKey(grid))
                _panels[grid] = new List<ICorePanel>();
            
            var name = element switch
            {
                CustomDashboardElement e => new GlobalConfiguration<GlobalUtilityDashboardSettings>().Load(true).CustomDashboards.FirstOrDefault(x => x.ID == e.Properties.DashboardID)?.Name ?? "Unknown Dashboard",
                _ => GetDashboardElements().Where(x => x.DashboardElement == element.GetType()).FirstOrDefault()?.WidgetCaption ?? "Unknown Dashboard"
            };
            
            var container = DashboardContainer.Create<TWidget, TProperties>(element, name);
            // Registering the container's panel is what lets refresh, render and shutdown reach
            // this widget later.
            _panels[grid].Add(container.Panel);
            return container;
        }

        /// <summary>
        /// Looks up the private generic CreateElement and closes it over the widget and properties
        /// types for the element being created. Custom dashboard elements always use the custom
        /// widget types and skip the security filter.
        /// </summary>
        private FrameworkElement OnCreateElement(object sender, DynamicFormCreateElementArgs e)
        {
            var method = typeof(UtilityDashboard)
                .GetMethod(nameof(CreateElement), BindingFlags.Instance | BindingFlags.NonPublic);
            
            if (e.Element is CustomDashboardElement)
            {
                method = method!.MakeGenericMethod(typeof(CustomDashboardWidget), typeof(CustomDashboardProperties));
            }
            else
            {
                // Only visible element types are matched, so an element whose security tokens are
                // not all allowed renders as an empty placeholder border instead of its widget.
                var elementType = GetVisibleDashboardElements().Where(x => x.DashboardElement == e.Element.GetType()).FirstOrDefault();
                if (elementType == null)
                    return new Border()
                    {
                        BorderBrush = new SolidColorBrush(Colors.Gray),
                        BorderThickness = new Thickness(0),
                        Margin = new Thickness(0),
                        Background = ThemeManager.WorkspaceBackgroundBrush
                    };
                method = method!.MakeGenericMethod(elementType!.Widget, elementType!.Properties);
                
            }

            // The event sender is passed as CreateElement's grid argument, so it has to be the
            // DynamicFormDesignGrid that raised the event, as wired in CreateDashboard.
            return method.Invoke(this, new object[] { sender, e.Element }) as FrameworkElement;
        }

        #endregion
        
        /// <summary>
        /// Prefers the text of a Caption attribute on the type; otherwise the type name is passed
        /// through Neatify.
        /// </summary>
        private static string GetCaption(Type groupType)
        {
            if (
                groupType.GetCustomAttribute(typeof(Caption)) is Caption caption
                )
                return caption.Text;
            else
                return groupType.Name.Neatify();
        }

        /// <summary>
        /// On first call, scans CoreUtils.Entities for non-generic classes implementing
        /// IDashboardElement and skips any that do not derive from DashboardElement&lt;,,&gt;. A
        /// widget's security tokens are the type arguments of each IRequiresSecurity&lt;&gt;
        /// interface it implements.
        /// </summary>
        public static List<WidgetDashboardElement> GetDashboardElements()
        {
            if (_dashboardElements == null)
            {
                _dashboardElements = new List<WidgetDashboardElement>();
                var dashboardElements = from x in ObmeLor.Core.CoreUtils.Entities
                    where x is { IsClass: true, IsGenericType: false }
                    where x.GetInterfaces().Contains( typeof(IDashboardElement))
                    select x;

                foreach (var dashboardElement in dashboardElements)
                {
                    var definition = dashboardElement.GetSuperclassDefinition(typeof(DashboardElement<,,>));
                    if (definition == null) continue; 
                        
                    var widgetType = definition.GenericTypeArguments[0];
                    var groupType = definition.GenericTypeArguments[1];
                    var propertiesType = definition.GenericTypeArguments[2];
                    var securityTokens = from requires in widgetType.GetInterfaces(typeof(IRequiresSecurity<>)) select requires.GenericTypeArguments[0];

                    _dashboardElements.Add(new WidgetDashboardElement(dashboardElement, widgetType, groupType, propertiesType, securityTokens.ToArray()));
                }
            }
        
            return _dashboardElements;
        }

        /// <summary>
        /// An element is visible only if every one of its tokens is allowed; an element with no
        /// tokens is always visible.
        /// </summary>
        public static IEnumerable<WidgetDashboardElement> GetVisibleDashboardElements()
        {
            return GetDashboardElements().Where(x => {
                foreach (var token in x.SecurityTokens)
                    if (!Security.IsAllowed(token))
                        return false;
                return true;
            });
        }

        /// <summary>
        /// Clears and rebuilds the palette of every built grid from fresh global settings; tabs not
        /// yet built pick up the current list when CreateDashboard runs.
        /// </summary>
        private void UpdateCustomDashboardList()
        {
            var customDashboards = new GlobalConfiguration<GlobalUtilityDashboardSettings>().Load(true).CustomDashboards;
            foreach (var (name, grid) in _dashboards)
            {
                grid.ClearElementTypesAndActions();
                AddCustomDashboardsToGrid(grid, customDashboards);
                grid.Refresh();
            }
        }

        /// <summary>
        /// Fills a grid's palette with the visible element types under their group captions, then
        /// one entry per custom dashboard, grouped under its Group or "Custom" when that is blank,
        /// and finally a "Create New" action.
        /// </summary>
        private void AddCustomDashboardsToGrid(DynamicFormDesignGrid grid, List<CustomDashboardDefinition> customDashboards)
        {
            foreach (var elementType in UtilityDashboard.GetVisibleDashboardElements())
            {
                grid.AddElementType(elementType.DashboardElement, elementType.WidgetCaption, elementType.GroupCaption);
            }
            foreach (var dashboard in customDashboards)
            {
                grid.AddElementType<CustomDashboardDefinition>(typeof(CustomDashboardElement), dashboard.Name, dashboard.Group.NotWhiteSpaceOr("Custom"), dashboard, AddCustom_Click);
            }
            
            grid.AddElementAction<object>("Create New", PRS.Shared.Lucide.circle_plus, "", null, CreateNewCustom_Click);
        }

        /// <summary>
        /// Builds the grid for one dashboard, wires its events and starts it in interact mode. The
        /// grid is registered in _dashboards with a fresh panel list before its form is assigned
        /// and initialised, and the returned border becomes the tab's content.
        /// </summary>
        private Border CreateDashboard(string name, string layout)
        {
            var form = CreateForm(layout);

            var grid = new DynamicFormDesignGrid();
            
            var customDashboards = new GlobalConfiguration<GlobalUtilityDashboardSettings>().Load(true).CustomDashboards;
            
            AddCustomDashboardsToGrid(grid, customDashboards);
            
            grid.ShowBorders = false;
            grid.OnCreateElement += OnCreateElement;
            grid.OnAfterDesign += OnAfterDesign;
            grid.OnAfterRender += OnAfterRender;
            grid.CustomiseElementContextMenu += Grid_CustomiseElementContextMenu;
            
            grid.Mode = FormMode.Interact;

            var border = new Border()
            {
                BorderBrush = new SolidColorBrush(Colors.Silver),
                BorderThickness = new Thickness(0.75),
                Child = grid
            };

            _dashboards[name] = grid;
            _panels[grid] = new List<ICorePanel>();
            grid.Form = form;
            grid.Initialize();

            return border;
        }

        /// <summary>
        /// "Edit Dashboard" is only offered on custom dashboard elements, and only to users allowed
        /// to manage custom dashboards.
        /// </summary>
        private void Grid_CustomiseElementContextMenu(ContextMenu menu, DFLayoutElement element)
        {
            if (element is CustomDashboardElement customElement && Security.IsAllowed<CanManageCustomDashboards>())
            {
                menu.AddItem("Edit Dashboard", null, customElement, EditDashboard_Click);
            }
        }

        /// <summary>
        /// Finds the custom definition by the element's DashboardID and opens its deserialised
        /// layout in the editor; if the definition is gone or the layout cannot be read, nothing
        /// happens.
        /// </summary>
        private void EditDashboard_Click(CustomDashboardElement element)
        {
            var config = new GlobalConfiguration<GlobalUtilityDashboardSettings>();
            var settings = config.Load(true);
            
            var customDashboard = settings.CustomDashboards.FirstOrDefault(x => x.ID == element.Properties.DashboardID);
            if (customDashboard == null)
                return;
            
            var customDashboardLayout = ObmeLor.Wpf.Dashboard.DynamicDashboardUtils.Deserialize(customDashboard.Layout);
            if (customDashboardLayout == null) return;

            var editor = new ObmeLor.Wpf.Dashboard.Editor.DynamicDashboardEditor(customDashboardLayout);
            editor.DashboardName = customDashboard.Name;
            editor.DashboardGroup = customDashboard.Group;

            var window = new DynamicContentDialog(editor, true)
            {
                Title = "Edit dashboard",
                SizeToContent = SizeToContent.WidthAndHeight,
                CanSave = true
            };

            // On save the layout, name and group are written back to the same definition object,
            // so saving the loaded settings updates it where it already sits in the list.
            if (window.ShowDialog() == true)
            {
                customDashboard.Layout =
                    ObmeLor.Wpf.Dashboard.DynamicDashboardUtils.Serialize(editor.GetDashboard());
                customDashboard.Name = editor.DashboardName;
                customDashboard.Group = editor.DashboardGroup;
                config.Save(settings);
                UpdateCustomDashboardList();
            }
            
        }

        /// <summary>
        /// Palette callback for an existing custom dashboard: the new element refers to its
        /// definition only by ID, so later edits to the definition apply to every element that uses
        /// it.
        /// </summary>
        private DFLayoutElement? AddCustom_Click(CustomDashboardDefinition dashboard)
        {
            return new CustomDashboardElement()
            {
                Properties = new CustomDashboardProperties()
                {
                    DashboardID = dashboard.ID
                }
            };
        }

        /// <summary>
        /// Opens the editor on an empty dashboard. On save a definition with a new Guid is added to
        /// global settings and an element pointing at it is returned for placement; on cancel it
        /// returns null and no element is created.
        /// </summary>
        private DFLayoutElement? CreateNewCustom_Click(object? tag)
        {
            var editor = new ObmeLor.Wpf.Dashboard.Editor.DynamicDashboardEditor(new ObmeLor.Wpf.Dashboard.DynamicDashboard());
            editor.DashboardName = "New Dashboard";
            editor.DashboardGroup = "Custom";

            var window = new DynamicContentDialog(editor, true)
            {
                Title = "Create new dashboard",
                SizeToContent = SizeToContent.WidthAndHeight,
                CanSave = true
            };

            if (window.ShowDialog() == true)
            {
                // Save to global settings.
                var config = new GlobalConfiguration<GlobalUtilityDashboardSettings>();
                var settings = config.Load(true);
                var customDashboard = new CustomDashboardDefinition()
                {
                    Layout = ObmeLor.Wpf.Dashboard.DynamicDashboardUtils.Serialize(editor.GetDashboard()),
                    Name = editor.DashboardName,
                    Group = editor.DashboardGroup,
                    ID = Guid.NewGuid(),
                };
                
                settings.CustomDashboards.Add(customDashboard);
                config.Save(settings);
                
                var result = new CustomDashboardElement();
                result.Properties = new CustomDashboardProperties()
                {
                    DashboardID = customDashboard.ID,
                };
                UpdateCustomDashboardList();
                return result;
            }

            return null;
        }
        
        /// <summary>
        /// After a render outside design mode, every registered panel of that grid is refreshed;
        /// grids without a panel list are skipped.
        /// </summary>
        private void OnAfterRender(DynamicFormDesignGrid sender)
        {
            if (sender.IsDesigning) return;
            if (!_panels.TryGetValue(sender, out var panels)) return;
            foreach (var panel in panels)
            {
                panel.Refresh();
            }
        }

        /// <summary>
        /// A blank or whitespace layout gives three star-sized columns and three star-sized rows,
        /// i.e. equal thirds each way; any other string is loaded as a saved layout.
        /// </summary>
        public static DFLayout CreateForm(string layout)
        {
            var form = new DFLayout();
            if (string.IsNullOrWhiteSpace(layout))
            {
                form.ColumnWidths.Add("*");
                form.ColumnWidths.Add("*");
                form.ColumnWidths.Add("*");
                
                form.RowHeights.Add("*");
                form.RowHeights.Add("*");
                form.RowHeights.Add("*");
            }
            else
            {
                form.LoadLayout(layout);
            }

            return form;
        }

        /// <summary>
        /// Runs after design changes: saves the current dashboard's layout, then refreshes its
        /// panels.
        /// </summary>
        private void OnAfterDesign(object sender)
        {
            SaveCurrentDashboard();
            var name = CurrentDashboardName;
            if (name != null)
                RefreshDashboard(name);
        }
    }
}
