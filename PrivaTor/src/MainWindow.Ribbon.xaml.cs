/*
 * Builds the main window's ribbon and loads module panels, either into the main content area or
 * into secondary windows. Tabs are built from a shared set of default groups, then groups added by
 * the caller, then buttons for the dashboards whose Section matches the tab header. LoadWindow
 * swaps the hosted panel, records the current tab and button, recolours the ribbon and saves a
 * "section / module" string that LoadInitialWindow splits at startup to reopen the same module.
 * Secondary windows are saved in the database settings and reopened by LoadSecondaryWindows, which
 * drops entries whose button can no longer be found. Hovering near either end of the ribbon
 * scrolls it sideways on a timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Selnoto.Classes;
using Selnoto.Stores;
using Fluent;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRS.Shared;
using Button = Fluent.Button;
using Lucide = PRS.Shared.Lucide;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using ThemeManager = ObmeLor.WPF.Themes.ThemeManager;

namespace PrivaTor;

public partial class MainWindow : RibbonWindow, IPanelHostControl
{
    /// <summary>
    /// Builds the tab in a fixed order: shared Actions and utility groups, then the caller's groups
    /// through modify, then a dashboard group if any dashboard's Section equals header. Returns
    /// null when HeaderTab.Create produces no tab.
    /// </summary>
    private RibbonTabItem? CreateTab(string header, Action<HeaderTab> modify)
    {
        var tab = new HeaderTab(header, this)
            .NewGroup(x =>
            {
                x.Add("Refresh", Lucide.refresh_cw, PanelHost.Refresh).Lock();
            }, "Actions")
            .NewGroup(x =>
            {
                // Each utility button is shown only when the current user passes the check given
                // for it. CanViewMaps is read once, when the tab is built.
                x.Add<UtilityDashboard>("Dashboards", icon: Lucide.layout_dashboard, isVisible: Security.IsAllowed<CanViewUserDefinedDashboards>())
                    .Add<NotificationPanel>("Notification Centre", icon: Lucide.bell, isVisible: Security.CanView<Notification>())
                    .Add<TaskPanel>("Task List", icon: Lucide.clipboard_list, isVisible: Security.CanView<Kanban>())
                    .Add<AttendancePanel>("In/Out Board", icon: Lucide.arrow_right_left, isVisible: Security.IsAllowed<CanViewInOutBoard>())
                    .Add<LiveMapsPanel>("Live Maps", icon: Lucide.map, isVisible: CanViewMaps)
                    .Add<DailyReport>("Daily Report", icon: Lucide.file_bar_chart, isVisible: Security.IsAllowed<CanViewDailyReports>()).Lock();
            });

        // This runs before modify, so only the shared groups added above are marked as default
        // groups, and groups the caller adds are not.
        foreach (var (_, groups) in tab.Groups)
        {
            foreach (var group in groups)
            {
                group.IsDefaultGroup = true;
            }
        }

        modify(tab);

        // The dashboard query runs only for the first tab built and is cached in _dashboards for
        // later tabs. It keeps visible dashboards whose ID appears in DashboardRole for a role
        // that the current employee holds in EmployeeRole. The results are grouped by Section.
        if (_dashboards is null)
        {
            _dashboards = CoreUtils.GroupByDictionary(Client
                    .Query<Dashboard>(
                        FilterBuilder.InQuery(
                            FilterBuilder.IsEqualTo<Dashboard, bool>(Filter<Dashboard>.Where(x => x.Visible), true)
                                .And(x => x.ID),
                            FilterBuilder.InQuery(
                                Filter<DashboardRole>.Where(x => x.Role.ID),
                                FilterBuilder.IsEqualTo<EmployeeRole, Guid>(Filter<EmployeeRole>.Where(x => x.Employee.ID), App.EmployeeID),
                                x => x.Role.ID),
                            x => x.Dashboard.ID),
                        Columns.None<Dashboard>()
                            .Add(x => x.ID)
                            .Add(x => x.Name)
                            .Add(x => x.Section)
                            .Add(x => x.Layout)
                            .Add(x => x.Thumbnail.ID))
                    .ToObjects<Dashboard>(),
                    x => x.Section);
        }

        // The grouping key is the dashboard's Section, so a dashboard with Section "Human
        // Resources" appears only in the tab headed "Human Resources". A section that matches no
        // tab header never appears.
        if (_dashboards.TryGetValue(header, out List<Dashboard>? dashboards))
        {
            tab.NewGroup(x =>
            {
                foreach (var dashboard in dashboards)
                {
                    // The first lambda handles the click. The second configures the new button
                    // once it exists.
                    x.Add(dashboard.Name, Lucide.layout_dashboard, button =>
                    {
                        Dashboard_Click(button, dashboard);
                    }, button =>
                    {
                        // The model carries the dashboard ID, so GetModuleButton and the saved
                        // CurrentPanel string can find this button by its GUID rather than by its
                        // name.
                        button.Tag = new PanelButtonModel(typeof(UtilityDashboardPanel), () => CreateDashboardPanel(dashboard), dashboard.ID);
                        if (dashboard.Thumbnail.ID != Guid.Empty)
                        {
                            // register the button so we can update the thumbnail once it loads
                            _dashboardImages.GetValueOrAdd(dashboard.Thumbnail.ID).Add(button);
                        }

                        // The Design entry passes this dashboard to DesignDashboard_Click.
                        var menu = new ContextMenu();
                        menu.AddItem("Open in New Window", Lucide.locate_fixed);
                        menu.AddItem("Design", Lucide.pencil, dashboard, DesignDashboard_Click);
                        button.ContextMenu = menu;
                    });
                }
            });
        }

        var ribbonTab = tab.Create();
        if (ribbonTab is null) return null;

        // Every created tab gets an empty "Print" group that starts collapsed.
        var printGroupBox = new RibbonGroupBox { Header = "Print", Visibility = Visibility.Collapsed };
        ribbonTab.Groups.Add(printGroupBox);

        return ribbonTab;
    }

    private RibbonTabItem? CreateTab<
        [DynamicallyAccessedMembers(
            DynamicallyAccessedMemberTypes.PublicMethods
                | DynamicallyAccessedMemberTypes.NonPublicMethods
        )] TSecurity
        >(string header, Action<HeaderTab> modify)
        where TSecurity : ISecurityDescriptor, new()
    {
        // When the user lacks TSecurity, no tab is built and null is returned, so callers must
        // cope with a missing tab.
        if (!Security.IsAllowed<TSecurity>())
            return null;
        
        return CreateTab(header, modify);
    }

    // set button visibility based on user security etc
    private void SetFrameworkItemVisibility(FrameworkElement button, bool visible)
    {
        // The button is visible only when a user is logged in (a non-empty UserGuid) and the
        // caller's flag is true.
        button.Visibility = ClientFactory.UserGuid != Guid.Empty && visible
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (button is Button btn)
        {
            // Fluent buttons have their header registered, with an empty string when the header is
            // null. They stay disabled while daily reports are outstanding.
            CustomModules.Register(btn.Header?.ToString() ?? "");
            btn.IsEnabled = !OutstandingDailyReports(false);
        }
            
    }

    // Sets the passed-in separator visible if any of the buttons are visible (otherwise no need to show the separator).
    private static void SetVisibleIfAny(FrameworkElement separator, params FrameworkElement[] buttons)
    {
        // Once any button is found visible, the OR keeps found true. With no buttons passed, the
        // separator is collapsed.
        var found = false;
        foreach (var button in buttons)
        {
            found = found || button.Visibility == Visibility.Visible;
        }

        separator.Visibility = found ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Tabs and groups are scanned in ribbon order, and the first Fluent Button directly in a group
    /// whose Header equals name is returned. The button's visibility is not checked.
    /// </summary>
    private Button? FindModuleButton(string name)
    {
        foreach (var tab in _ribbon.Tabs)
        {
            foreach (var group in tab.Groups)
            {
                var button = group.Items.OfType<Button>().FirstOrDefault(x => Equals(x.Header, name));
                if (button is not null)
                    return button;
            }
        }

        return null;
    }

    private void LoadApplicationState()
    {
        // When no user is logged in, the ribbon and panels are left untouched.
        if (ClientFactory.UserGuid != Guid.Empty)
        {
            _ribbon.IsCollapsed = false;
            // When reports are outstanding, the user is warned, the Daily Report panel is opened,
            // and the method returns without loading the saved panel. After each confirmed
            // timesheet the handler checks again. Once nothing is outstanding, it reconfigures the
            // main screen and re-enters this method to finish startup.
            if (OutstandingDailyReports(false))
            {
                MessageWindow.ShowMessage("There are outstanding Daily Reports that must be filled out before continuing!\n\nAccess to PRS is restricted until this is corrected.", "Outstanding Reports");
                if(FindModuleButton("Daily Report") is { } btn)
                {
                    // If no button has the header "Daily Report", only the message is shown.
                    var panel = LoadWindow<DailyReport>(btn);
                    if (panel is not null)
                    {
                        panel.OnTimeSheetConfirmed += (e) =>
                        {
                            if (!OutstandingDailyReports(true))
                            {
                                ConfigureMainScreen(null);
                                LoadApplicationState();
                            }
                        };
                    }
                }
                return;
            }
            // The using block restores the cursor once the initial panel has loaded, even if
            // loading throws.
            using (new WaitCursor(this))
            {
                _ribbon.IsCollapsed = false;
                LoadInitialWindow();
            }
        }
    }

    /// <summary>
    /// Gets a module (Fluent <see cref="Button"/>) based on the section and module name of the <see cref="HeaderTab"/> that contains it.
    /// </summary>
    /// <param name="section">The name of the tab in which the module appears</param>
    /// <param name="module">The name of the button within the tab which corresponds to the module</param>
    /// <param name="tab">(out) The <see cref="HeaderTab"/> which contains the module</param>
    /// <param name="button">(out) The <see cref="Button"/> which represents the module</param>
    /// <returns>true if the module button was found, false otherwise</returns>
    private bool GetModuleButton(string section, string module, [NotNullWhen(true)] out RibbonTabItem? tab, [NotNullWhen(true)] out Button? button)
    {
        // Matching is by exact header text on both the tab and the button.
        tab = _ribbon.Tabs.FirstOrDefault(x => Equals(x.Header, section));
        if (tab is null)
        {
            button = null;
            return false;
        }

        // A button matches either by its header text or by the string form of its PanelButtonModel
        // ID, the two module formats that LoadWindow and LoadSecondaryWindow save. For example,
        // section "Human Resources" with module "Task List" matches by header.
        button = tab.Groups.SelectMany(x => x.Items.OfType<Button>())
            .FirstOrDefault(x => Equals(x.Header, module) || x.Tag is MainWindow.PanelButtonModel p && p.ID.ToString() == module);

        // On a false return here, tab is still set even though button is null.
        if (button is null)
            return false;

        return true;
    }

    private void LoadInitialWindow()
    {
        var appSettings = new LocalConfiguration<AppSettings>().Load();

        string[] currentPanel;
        if (appSettings.Settings.TryGetValue("CurrentPanel", out var cp) && !string.IsNullOrWhiteSpace(cp))
        {
            // The separator includes its spaces, so "Human Resources / Task List" splits into two
            // parts, while "A/B" stays as a single part.
            currentPanel = cp
                .Split(new[] { " / " }, StringSplitOptions.None);
        }
        else
        {
            // The fallback is used when no value is saved or the saved value is blank.
            currentPanel = new[] { "Human Resources", "Task List" };
        }

        try
        {
            // Any split other than exactly two parts is skipped without a message, and no panel is
            // loaded.
            if (currentPanel.Length == 2)
            {
                var section = currentPanel[0];
                var module = currentPanel[1];

                if (GetModuleButton(section, module, out var tab, out var button))
                {
                    // Only SimpleCommand commands are run. The tab is selected first so the ribbon
                    // shows the tab that holds the module.
                    if (button.Command is SimpleCommand command)
                    {
                        _ribbon.SelectedTabItem = tab;
                        command.Execute(null);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // The panel name is rebuilt from the parts, so the default path is covered as well.
            MessageWindow.ShowError("Unable to load " + string.Join(" / ", currentPanel), e);
        }
    }

    private void _ribbon_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Reselects the tab recorded by the last LoadWindow call once the ribbon has loaded.
        _ribbon.SelectedTabItem = CurrentTab;
        SetupRibbonHoverScroll();
    }

    private void SetupRibbonHoverScroll()
    {
        // The flag stops the handlers from being attached again if the ribbon's Loaded event fires
        // more than once.
        if (_hoverScrollWired) return;
        _hoverScrollWired = true;
        _ribbon.PreviewMouseMove += Ribbon_HoverScroll_PreviewMouseMove;
        _ribbon.MouseLeave += (_, _) => StopHoverScroll();
    }

    private void Ribbon_HoverScroll_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(_ribbon);
        // The hot zones are 36 px wide in ribbon coordinates. With a ribbon 1000 px wide, the left
        // zone runs from 0 to just under 36 and the right zone from just over 964 to 1000.
        bool inLeft = pos.X >= 0 && pos.X < 36;
        bool inRight = pos.X > _ribbon.ActualWidth - 36 && pos.X <= _ribbon.ActualWidth;

        if (!inLeft && !inRight)
        {
            StopHoverScroll();
            return;
        }

        // Uses the first ScrollViewer in the ribbon's visual tree that has content wider than its
        // viewport.
        var sv = _ribbon.FindVisualChildren<ScrollViewer>(true).FirstOrDefault(x => x.ScrollableWidth > 0);
        if (sv is null) { StopHoverScroll(); return; }

        var svPos = e.GetPosition(sv);
        // Scrolling happens only while the pointer is vertically within that scroll viewer's
        // viewport.
        if (svPos.Y < 0 || svPos.Y > sv.ViewportHeight) { StopHoverScroll(); return; }

        // The direction is -1 for left and 1 for right. It stays 0 when the content is already at
        // the end the pointer is near, which stops any running scroll.
        int dir = 0;
        if (inLeft && sv.HorizontalOffset > 0)
            dir = -1;
        else if (inRight && sv.HorizontalOffset < sv.ScrollableWidth)
            dir = 1;

        if (dir == 0) { StopHoverScroll(); return; }

        StartHoverScroll(sv, dir);
    }

    private void StartHoverScroll(ScrollViewer sv, int dir)
    {
        // Repeated mouse moves in the same direction keep the running timer. A change of direction
        // replaces it.
        if (_hoverScrollTimer is not null && _hoverScrollDir == dir)
            return;

        StopHoverScroll();
        _hoverScrollDir = dir;
        // Every 20 ms the offset moves 8 px, about 400 px a second, clamped to the range from 0 to
        // ScrollableWidth. For example, at offset 4 moving left, the result is Max(0, -4) = 0.
        _hoverScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        _hoverScrollTimer.Tick += (_, _) =>
        {
            sv.ScrollToHorizontalOffset(Math.Max(0, Math.Min(sv.ScrollableWidth, sv.HorizontalOffset + dir * 8)));
        };
        _hoverScrollTimer.Start();
    }

    private void StopHoverScroll()
    {
        // Clearing the timer and direction lets the next StartHoverScroll create a fresh timer.
        _hoverScrollTimer?.Stop();
        _hoverScrollTimer = null;
        _hoverScrollDir = 0;
    }

    // Opens secondary windows
    private void LoadSecondaryWindows()
    {
        if (ClientFactory.UserGuid != Guid.Empty)
        {
            var secondaryWindows = App.DatabaseSettings.SecondaryWindows;
            var toRemove = new List<Guid>();
            // Entries whose section and module no longer match a button are collected first and
            // removed after the loop, so the collection is not changed while it is enumerated.
            foreach (var (key, settings) in secondaryWindows)
            {
                if (!GetModuleButton(settings.Section, settings.Module, out _, out var button))
                {
                    toRemove.Add(key);
                    continue;
                }

                // A found button without a PanelButtonModel is skipped but kept in the settings.
                if (button.Tag is not PanelButtonModel buttonModel)
                    continue;

                var window = new SecondaryWindow(key, buttonModel.PanelType, button.Header?.ToString() ?? "", settings.Left,
                    settings.Top, settings.Width, settings.Height, buttonModel.CreatePanel);

                SecondaryWindows[key] = window;

                // Closing the window removes it from SecondaryWindows. Its saved settings entry is
                // not touched here.
                window.Closed += (o, e) => { SecondaryWindows.Remove(key); };
                window.Show();
            }

            if (toRemove.Count > 0)
            {
                foreach (var key in toRemove)
                {
                    secondaryWindows.Remove(key);
                }

                // The settings are saved only when at least one stale entry was removed.
                new LocalConfiguration<DatabaseSettings>(App.Profile).Save(App.DatabaseSettings);
            }
        }
        else
        {
            // The keys are copied first because a restored window's Closed handler removes its key
            // from SecondaryWindows while this loop runs. App.IsClosing is set around each Close
            // call.
            var toClose = SecondaryWindows.Keys.ToArray();
            foreach (var x in toClose)
            {
                App.IsClosing = true;
                SecondaryWindows[x].Close();
                App.IsClosing = false;
            }
        }
    }

    /// <summary>
    /// Walks up the logical Parent chain recursively until it reaches a RibbonTabItem. It throws
    /// once the chain ends without finding one.
    /// </summary>
    private RibbonTabItem GetTabItem(FrameworkElement? sender)
    {
        if (sender is null)
            throw new Exception("No Tab Found!");

        if (sender is RibbonTabItem)
            return (RibbonTabItem)sender;

        return GetTabItem(sender.Parent as FrameworkElement);
    }

    /// <summary>
    /// Yields the main panel first, when there is one, then each secondary window's panel,
    /// evaluated lazily on every enumeration.
    /// </summary>
    private IEnumerable<IBasePanel> Panels
    {
        get
        {
            if (PanelHost.CurrentPanel is not null)
                yield return PanelHost.CurrentPanel;

            foreach (var win in SecondaryWindows.Values)
            {
                yield return win.Panel;
            }
        }
    }

    /// <summary>
    /// Supplies a new, uncancelled CancelEventArgs.
    /// </summary>
    private T? LoadWindow<T>(Button sender, Func<T>? createPanel = null) where T : class, IBasePanel, new()
    {
        return LoadWindow<T>(sender, createPanel, new CancelEventArgs());
    }

    public IBasePanel? LoadWindow(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods | DynamicallyAccessedMemberTypes.NonPublicMethods)] Type t,
        Button sender,
        Func<IBasePanel>? createPanel,
        CancelEventArgs cancel)
    {
        // A button without a PanelButtonModel loads nothing and leaves the current panel in place.
        if (sender.Tag is not PanelButtonModel model)
            return null;

        IBasePanel? panel = null;
        using (new WaitCursor(null))
        {
            // If unloading sets Cancel, null is returned, and the current tab, button and colours
            // stay as they were.
            UnloadWindow(cancel);
            if (cancel.Cancel)
                return panel;

            // The current tab and button are recorded before UpdateRibbonColors so the highlight
            // moves to the new button.
            CurrentTab = GetTabItem(sender);
            CurrentButton = sender;
            UpdateRibbonColors();

            var title = sender.Header?.ToString() ?? "";
            panel = PanelHost.LoadPanel(t, title, createPanel);
            ContentControl.Content = panel;

            // The profile is compared in upper case, so "Default" or "default" is replaced by a
            // fixed application name. Any other profile name is shown as it is.
            Title = $"{title} - {(string.Equals(App.Profile?.ToUpper(), "DEFAULT") ? "PRS Desktop" : App.Profile)} (Release {CoreUtils.GetVersion()})";

            PanelHost.Refresh();
            // Opening the notification panel turns off the heartbeat watchdog, hides the
            // notification sidebar and collapses grid columns 1 and 2 to zero width. Any other
            // panel reloads notifications instead.
            if (panel is NotificationPanel)
            {
                Logger.Send(LogType.Query, ClientFactory.UserID, "Disabling Heartbeat");
                NotificationsWatchDog.IsEnabled = false;
                Notifications.Visibility = Visibility.Collapsed;
                DockingGrid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Star);
                DockingGrid.ColumnDefinitions[2].Width = new GridLength(0, GridUnitType.Star);
            }
            else
                ReloadNotifications();

            if (sender is not null)
            {
                var appSettings = new LocalConfiguration<AppSettings>().Load();
                // Saves "tab header / module" in the format LoadInitialWindow splits. The module
                // is the button header, or the dashboard ID for buttons whose model has one.
                var v = $"{CurrentTab?.Header} / {(model.ID == Guid.Empty ? sender.Header : model.ID)}";

                // The settings file is written only when the value changes. A failed save is
                // logged and does not stop the panel from loading.
                if (!appSettings.Settings.TryGetValue("CurrentPanel", out var savedPanel) || v != savedPanel)
                {
                    savedPanel = v;
                    appSettings.Settings["CurrentPanel"] = savedPanel;
                    try
                    {
                        new LocalConfiguration<AppSettings>().Save(appSettings);
                    }
                    catch (Exception e)
                    {
                        Logger.Send(LogType.Error, "", $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
                    }
                }
            }
        }

        return panel;
    }

    private T? LoadWindow<T>(Button sender, Func<T>? createPanel, CancelEventArgs cancel) where T : class, IBasePanel, new()
    {
        // The cast yields null both when loading was cancelled and when the panel is not a T.
        return LoadWindow(typeof(T), sender, createPanel, cancel) as T;
    }

    private void LoadSecondaryWindow(
        [DynamicallyAccessedMembers(
            DynamicallyAccessedMemberTypes.PublicMethods
                | DynamicallyAccessedMemberTypes.NonPublicMethods
        )] Type t,
        Button sender,
        Func<IBasePanel>? createPanel
        )
    {
        if (sender.Tag is not PanelButtonModel model)
            return;

        var tabItem = GetTabItem(sender);

        if (tabItem is null)
            return;

        // A new GUID keys both the saved settings and the open window, so each secondary window is
        // stored separately.
        var guid = Guid.NewGuid();
        // The new window is offset 100 px from the main window and is 200 px smaller in each
        // dimension. With the main window at Left 50 and Width 1200, it opens at Left 150 with
        // Width 1000.
        var settings = new SecondaryWindowSettings
        {
            Section = tabItem?.Header?.ToString() ?? "",
            Module = model.ID == Guid.Empty ? sender.Header?.ToString() ?? "" : model.ID.ToString(),
            Left = Left + 100,
            Top = Top + 100,
            Width = Width - 200,
            Height = Height - 200
        };

        // The settings are saved before the window is shown, so LoadSecondaryWindows can reopen it
        // at the next start.
        App.DatabaseSettings.SecondaryWindows[guid] = settings;
        new LocalConfiguration<DatabaseSettings>(App.Profile).Save(App.DatabaseSettings);

        SecondaryWindows[guid] = new SecondaryWindow(guid, model.PanelType, settings.Section, settings.Left, settings.Top,
            settings.Width, settings.Height, createPanel);

        SecondaryWindows[guid].Show();
    }

    private void LoadSecondaryWindow<T>(Button sender, Func<T>? createPanel = null) where T : class, IBasePanel, new()
    {
        LoadSecondaryWindow(typeof(T), sender, createPanel);
    }

    /// <summary>
    /// The current button gets the accent background, and every other button gets white with black
    /// text. A tab takes the selected-tab brushes when it contains the current button.
    /// </summary>
    private void UpdateRibbonColors()
    {
        foreach (var tab in _ribbon.Tabs)
        {
            var found = false;
            foreach (RibbonGroupBox group in tab.Groups)
            {
                foreach (var item in group.Items)
                {
                    if (item is Button button)
                    {
                        found = found || item == CurrentButton;
                        button.Background = item == CurrentButton ? ThemeManager.AccentTransparentBrush : new SolidColorBrush(Colors.White);
                        button.Foreground = new SolidColorBrush(Colors.Black);
                    }
                }

                tab.Background = found ? ThemeManager.SelectedTabItemBackgroundBrush : new SolidColorBrush(Colors.White);
                tab.Foreground = found ? ThemeManager.SelectedTabItemForegroundBrush : new SolidColorBrush(Colors.Black);
            }
        }
    }

    /// <summary>
    /// Starts the local database from the app's database settings and reports progress as strings.
    /// </summary>
    private static void StartLocalDatabase(IProgress<string> progress) => LocalDatabase.Start(App.DatabaseSettings, progress);
}
