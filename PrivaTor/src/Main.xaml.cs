/*
 * Runs the main window's sign-in lifecycle and its ribbon command handlers. After a login
 * succeeds, AfterLogin loads the linked employee and checks timesheet clock-on status, then
 * applies colours, configures the screen and restores panels and secondary windows. Logout runs in
 * the reverse direction through guarded stages, then shows the login dialog again. The click
 * handlers open dashboards, a console, the technical library, notifications, company details, the
 * setup menu, issues, help pages and digital forms. State shared across these steps lives in the
 * App static fields and in the station, _timesheets and current tab fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Selnoto.Classes;
using Selnoto.TaskScheduler.Shared;
using DeviceId;
using Fluent;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.DynamicGrid;
using ObmeLor.Rpc;
using Motorola.Snapi.DeviceManagement;
using PrivaTor.Forms;
using PrivaTor.Forms.Issues;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.XlsIO;
using Syncfusion.XlsIO.Parser.Biff_Records;
using ObmeLor.Wpf;
using Xceed.Wpf.Toolkit.Core.Input;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Button = Fluent.Button;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Fluent.RibbonWindow, IPanelHostControl
    {
         /// <summary>
         /// Only attempts a login when the stored login type is Pin. Returns null when no attempt
         /// is made or when the server call throws, so callers can tell "could not try" apart from
         /// an Invalid result, which also shows a message.
         /// </summary>
         private ValidationStatus? TryAutoLogin() {
             ValidationStatus? result = null;
             if (App.DatabaseSettings.LoginType == LoginType.Pin) {
                 try {
                     result = ClientFactory.Validate(App.DatabaseSettings.UserID, App.DatabaseSettings.Password, Guid.Empty);
                 } catch (Exception E) {
                     MessageWindow.ShowError("Error connecting to server.\nPlease check the server URL and port number.", E);
                     result = null;
                 }
                 
                 if (result == ValidationStatus.Invalid) {
                     MessageWindow.ShowMessage("Unable to Login with User ID: " + App.DatabaseSettings.UserID, "Login failed");
                 }
             }

             return result;
         }

         /// <summary>
         /// Because status starts as null, the PIN dialog always opens and is given Invalid as its
         /// starting status. Accepting the dialog yields Valid; closing it yields Invalid, so the
         /// result is never null.
         /// </summary>
         private ValidationStatus? DoLogin() {
             ValidationStatus? status = null;
             if (status != ValidationStatus.Valid) {
                 var form = new PinLogin(CoreUtils.GetVersion(), status ?? ValidationStatus.Invalid);
                 if (form.ShowDialog().GetValueOrDefault()) {
                     status = ValidationStatus.Valid;
                 }
             }

             return status ?? ValidationStatus.Invalid;
         }

         /// <summary>
         /// A non-null progress is treated as a sign that this runs off the UI thread, so
         /// UI-touching steps are marshalled through Dispatcher.Invoke; with null they run
         /// directly. Any exception is logged and shown, and the remaining steps are skipped.
         /// </summary>
         private void AfterLogin(IProgress<string> progress = null) {
                try {
                    Logger.Send(LogType.Information, "", "Checking Support Ticket Status");
                    CheckSupportTicketStatus();

                    Logger.Send(LogType.Information, "", "Loading employee");
                    // Must run before the clock-on check, because the timesheet queries filter on
                    // App.EmployeeID.
                    LoadCurrentEmployee();

                    // When the user is neither clocked on nor allowed to bypass, they are signed
                    // out and the employee fields are cleared. The rest of the setup still runs
                    // with those empty values.
                    if (CheckTimesheetBypass(true)) {
                        UpdateCurrentLogin();
                    }
                    else {
                        Dispatcher.Invoke(() => {
                            MessageWindow.ShowMessage("You must clock on before logging in to PRS!",
                                "Not clocked in.");
                        });
                        ClientFactory.InvalidateUser();
                        App.EmployeeID = Guid.Empty;
                        App.EmployeeName = "";
                        App.EmployeeCode = "";
                        App.EmployeeEmail = "";
                    }

                    Logger.Send(LogType.Information, "", "Setting colours");
                    if (progress == null) {
                        ApplyColorScheme();
                    } else {
                        Dispatcher.Invoke(ApplyColorScheme);
                    }

                    Logger.Send(LogType.Information, "", "Configuring main window");
                    ConfigureMainScreen(progress);

                    Logger.Send(LogType.Information, "", "Loading current window");
                    if (progress == null) {
                        LoadApplicationState();
                    }
                    else {
                        Dispatcher.Invoke(LoadApplicationState);
                    }

                    Logger.Send(LogType.Information, "", "Loading secondary window");
                    if (progress == null) {
                        LoadSecondaryWindows();
                    } else {
                        Dispatcher.Invoke(LoadSecondaryWindows);
                    }

                    // Shows the library button only when the configured location exists as a file
                    // or folder. Hidden keeps the button's layout space, unlike Collapsed.
                    Dispatcher.Invoke(() => {
                        var location = App.DatabaseSettings.LibraryLocation;
                        if (File.Exists(location) || Directory.Exists(location)) {
                            EquipmentTechnicalLibrary.Visibility = Visibility.Visible;
                        } else {
                            EquipmentTechnicalLibrary.Visibility = Visibility.Hidden;
                        }
                    });
                } catch (Exception E) {
                    Logger.Send(LogType.Error, "", "Error completing login setup: " + E.ToString());
                    Dispatcher.Invoke(() => {
                        MessageWindow.ShowError("Error completing login setup.", E);
                    });
                }
         }

         /// <summary>
         /// Skipped when the version reads "???". If this user already has a Login record, that
         /// record is reused and given the current StationID, so it is updated rather than
         /// duplicated. Otherwise the current station record is stamped with the user and the time.
         /// The save passes an empty callback, so nothing here inspects its result.
         /// </summary>
         private void UpdateCurrentLogin() {
             if (CoreUtils.GetVersion().Equals("???")) {
                 return;
             }
             
             var existing = new Client<Login>().Query(FilterBuilder.IsEqualTo(Filter<Login>.Where(x => x.User.ID), ClientFactory.UserGuid), null).Rows.FirstOrDefault();
             if (existing != null) {
                 var login = existing.ToObject<Login>();
                 login.StationID = station.StationID;
                 station = login;
             } else {
                 station.User.ID = ClientFactory.UserGuid;
                 station.TimeStamp = DateTime.Now;
             }

             new Client<Login>().Save(station, "", (o, e) => { });
         }

         /// <summary>
         /// Queries only the ID, Code, Email and Name columns of the employee linked to the current
         /// user and takes the first row. With no match, every field falls back to Guid.Empty or an
         /// empty string, which later makes RefreshTimeSheets return without querying.
         /// </summary>
         private void LoadCurrentEmployee() { var employees = new Client<Employee>().Query(FilterBuilder.IsEqualTo(Filter<Employee>.Where(x => x.User.ID), ClientFactory.UserGuid), Columns.None<Employee>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Email).Add(x => x.Name)); App.EmployeeID = employees.Rows.FirstOrDefault()?.Get<Employee, Guid>(x => x.ID) ?? Guid.Empty; App.EmployeeCode = employees.Rows.FirstOrDefault()?.Get<Employee, String>(x => x.Code) ?? ""; App.EmployeeName = employees.Rows.FirstOrDefault()?.Get<Employee, String>(x => x.Name) ?? ""; App.EmployeeCode = employees.Rows.FirstOrDefault()?.Get<Employee, String>(x => x.Code) ?? ""; App.EmployeeEmail = employees.Rows.FirstOrDefault()?.Get<Employee, String>(x => x.Email) ?? ""; }

        /// <summary>
        /// Resetting station.ID to Guid.Empty is what Logout checks, so a later logout does not try
        /// to delete the same record again.
        /// </summary>
        private void ExecuteLogout()
        {
            new Client<Login>().Delete(station, "");
            station.ID = Guid.Empty;
            App.EmployeeID = Guid.Empty;
            App.EmployeeName = "";
            App.EmployeeEmail = "";
        }

        /// <summary>
        /// Runs three guarded stages in order: finalise the auto timesheet; unload the panel and
        /// possibly stop the scheduler; delete the login record and clear tracking. With force
        /// false, the first failure propagates and the user stays signed in. With force true,
        /// errors are swallowed and the next stage runs. Returns true whenever it reaches the end.
        /// </summary>
        private bool Logout(string message = null, bool force = false) {
            try {
                FinalizeAutoTimesheet();
            } catch {
                if (!force) throw;
            }

            try {
                UnloadWindow(null);
                // The scheduler is stopped only for a Development database, and only when the
                // version is known.
                if (DatabaseType == DatabaseType.Development && !CoreUtils.GetVersion().Equals("???")) {
                    scheduler.Stop();
                }
            } catch {
                if (!force) throw;
            }

            try {
                if (!CoreUtils.GetVersion().Equals("???") && station.ID != Guid.Empty) {
                    ExecuteLogout();
                }

                ClearTrackingKanban();
            } catch {
                if (!force) throw;
            }

            // Nothing from here on is guarded, so exceptions propagate whatever force says.
            ClientFactory.InvalidateUser();

            ConfigureMainScreen(null);
            
            LoadSecondaryWindows();
            
            if ( message != null ) {
                MessageWindow.ShowMessage(message, "Logged out");
            }
            // AfterLogin gets a null progress here, so every step runs directly on the calling
            // thread.
            if (DoLogin() == ValidationStatus.Valid) {
                AfterLogin(null);
            } 
            
            return true;
        }

        /// <summary>
        /// Does nothing without an employee, leaving _timesheets as it was. Otherwise it fetches
        /// only the ID, Date and Finish columns of this employee's timesheets, narrowed further by
        /// the Confirmed and Date conditions.
        /// </summary>
        private void RefreshTimeSheets() {
            if (App.EmployeeID == Guid.Empty) {
                return;
            }

            var filter = FilterBuilder.IsEqualTo(Filter<TimeSheet>.Where(x => x.Employee.ID), App.EmployeeID);
            filter = filter.And(FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(Filter<TimeSheet>.Where(x => x.Confirmed), DateTime.MinValue).Or(x => x.Date), DateTime.Today));

            _timesheets = new Client<TimeSheet>().Query(filter, Columns.None<TimeSheet>().Add(x => x.ID, x => x.Date, x => x.Finish));
        }

        /// <summary>
        /// A Finish of TimeSpan.Zero marks a sheet that has not been clocked off. This query
        /// therefore returns today's open timesheets for the current employee, using the same
        /// filter as FinalizeAutoTimesheet.
        /// </summary>
        private CoreTable GetTimesheet() {
            return new Client<TimeSheet>().Query(FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(Filter<TimeSheet>.Where(x => x.Date), DateTime.Today).And(x => x.Employee.ID), App.EmployeeID).And(x => x.Finish), TimeSpan.Zero));
        }

        /// <summary>
        /// The clock-on query runs before the permission check, so it is executed in every case.
        /// Users without CanBypassTimeBench get their real clock-on status. With the bypass the
        /// result is always true, and if AutoGenerateTimesheet is also allowed and the user is not
        /// clocked on, a timesheet starting now is created for today.
        /// </summary>
        private bool CheckTimesheetBypass(bool message) {          
            var isClockedOn = IsClockedOn();
            if (!Security.IsAllowed<CanBypassTimeBench>()) {
                return isClockedOn;
            }

            if (Security.IsAllowed<AutoGenerateTimesheet>()) {
                if (!isClockedOn) {
                    new Client<TimeSheet>().Save(new TimeSheet() { Date = DateTime.Today, Start = DateTime.Now.TimeOfDay, Employee = { ID = App.EmployeeID }, Notes = "Automatic Login from PRS Desktop" }, "AutoLogon because Timebench Bypass is enabled", (o, e) => { });
                }
            }
            
            return true;
        }

        /// <summary>
        /// True when any fetched row is dated today and still has the default (zero) Finish time,
        /// meaning the user has not clocked off.
        /// </summary>
        private bool IsClockedOn() {        
            RefreshTimeSheets();
            if ( _timesheets == null ) return false;
            
            return _timesheets.Rows.Any(r => r.Get((TimeSheet c) => c.Date).Date == DateTime.Today && r.Get((TimeSheet c) => c.Finish) == default);
        }

        /// <summary>
        /// Applies only with AutoGenerateTimesheet, and handles the first open timesheet for today.
        /// One started less than two minutes ago is deleted; otherwise it is clocked off at the
        /// current time. Example: started at 09:00:00, logging out at 09:01:30 deletes it, while
        /// logging out at 09:05 sets Finish to 09:05.
        /// </summary>
        private void FinalizeAutoTimesheet() {
            if (Security.IsAllowed<AutoGenerateTimesheet>()) {
                var timesheet = new Client<TimeSheet>().Query(FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(Filter<TimeSheet>.Where(x => x.Date), DateTime.Today).And(x => x.Employee.ID), App.EmployeeID).And(x => x.Finish), TimeSpan.Zero));
                if (timesheet.Rows.Any()) {
                    TimeSheet existing = timesheet.Rows.First().ToObject<TimeSheet>();
                    if (DateTime.Now.TimeOfDay < existing.Start.Add(new TimeSpan(0, 2, 0))) {
                        // Delete the timesheet - it was accidentally created
                        new Client<TimeSheet>().Delete(existing, "Deleting Auto TimeSheet because TimeBench Bypass is enabled", (o,ex) => {});
                    } else {
                        existing.Finish = DateTime.Now.TimeOfDay;
                        new Client<TimeSheet>().Save(existing, "Clocking off Auto Timesheet because Timesheet Bypass is enabled", (o,ex) => {});
                    }
                }
            }
            
            
        }

        /// <summary>
        /// Takes the stored CurrentPanel setting, keeps the last segment after " / ", turns spaces
        /// into underscores and drops slashes. Example: "Projects / Job Sheets" becomes
        /// "Job_Sheets". Yields an empty string only if the chain produces null.
        /// </summary>
        private string CurrentPanelSlug() => new LocalConfiguration<AppSettings>().Load().Settings["CurrentPanel"].Split(new string[] { " / " }, StringSplitOptions.None).LastOrDefault()?.Replace(" ", "_").Replace("/", "") ?? "";

        /// <summary>
        /// Appends the current panel slug to the help base address. UseShellExecute lets the
        /// system's default handler open the address.
        /// </summary>
        private bool ShowHelp()
        {
            Process.Start(new ProcessStartInfo("https://docs.example/wiki/index.php/" + CurrentPanelSlug()) { UseShellExecute = true });
            return true;
        }

        private void Wiki_Click(object sender, RoutedEventArgs e)
        {
            ShowHelp();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// UnloadPanel may set cancel.Cancel; if it does, the method stops and leaves the window
        /// state untouched. With a null argument, the ?. check means unloading always continues.
        /// </summary>
        private void UnloadWindow(CancelEventArgs cancel) {
            PanelHost.UnloadPanel(cancel);
            if (cancel?.Cancel == true) return;
            
            // The profile is compared case-insensitively through ToUpper. A profile of "default"
            // shows the standard application name, while any other profile shows its own name,
            // followed by the release version.
            Title = $" - {(App.Profile?.ToUpper().Equals("DEFAULT") == true ? "PRS Desktop" : App.Profile)} (Release {CoreUtils.GetVersion()})";
            if (CurrentTab != null) {
                // Only the last Border found inside the tab is made transparent.
                var border = ObmeLor.WPF.WPFUtils.FindVisualChildren<Border>(CurrentTab).LastOrDefault();
                if (border != null) {
                    border.Background = new SolidColorBrush(Colors.Transparent);
                    border.BorderBrush = new SolidColorBrush(Colors.Transparent);
                }

                var printBar = FindRibbonBar(CurrentTab, x => x.Header.Equals("Print"));
                if (printBar != null) {
                    // The Print group is emptied and collapsed, so the next panel starts with no
                    // print items.
                    printBar.Items.Clear();
                    printBar.Visibility = Visibility.Collapsed;
                    printBar.IsLauncherVisible = false;
                }

                var actionBar = FindRibbonBar(CurrentTab, x => x.Header.Equals("Actions"));
                if (actionBar != null) {
                    actionBar.IsLauncherVisible = false;
                    // Removes only the module buttons listed in CurrentModules, leaving the other
                    // Actions items in place.
                    foreach (FrameworkElement module in CurrentModules) {
                        actionBar.Items.Remove(module);
                    }
                }
            }

            // Clearing these references means later code sees no panel as loaded.
            CurrentTab = null;
            CurrentButton = null;
            ContentControl.Content = null;
        }

        private void RibbonWindow_Activated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Walks every group of every ribbon tab and registers the labels of RibbonButtons in
        /// groups headed "Actions", apart from "Refresh". Each registration is marshalled to the UI
        /// thread.
        /// </summary>
        private void RegisterModules(IProgress<string> progress)
        {
            foreach (var bar in from RibbonTabItem tabItem in _ribbon.Tabs from RibbonGroupBox bar in tabItem.Groups select bar)
            {
                foreach (var item in bar.Items.OfType<RibbonButton>())
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (item.Label != "Refresh" && bar.Header.Equals("Actions")) Modules.Register(item.Label);
                    });
                }
            }
        }

        /// <summary>
        /// Returns the first non-null group that matches the predicate, or null when none does.
        /// </summary>
        private static RibbonGroupBox FindRibbonBar(RibbonTabItem tab, Func<RibbonGroupBox, bool> predicate)
        {
            foreach (RibbonGroupBox bar in tab.Groups)
            {
                if (bar != null && predicate(bar))
                    return bar;
            }
            return null;
        }

        /// <summary>
        /// Each dashboard the panel saves is sent straight to the server with a fixed audit note.
        /// </summary>
        private UtilityDashboardPanel CreateDashboardPanel(Dashboard dashboard) {
            var panel = new UtilityDashboardPanel() { Dashboard = dashboard };
            panel.OnSave += (UpdatedDashboard) => {
                Client.Save(UpdatedDashboard, "Dashboard updated by user.");
            };
            return panel;
        }
        
        private void Dashboard_Click(Button button, Dashboard dashboard) {
            LoadWindow(button, () => CreateDashboardPanel(dashboard));
        }

        /// <summary>
        /// When Design returns true and the panel on screen shows the same dashboard, matched by
        /// ID, that panel is rebuilt so the edits appear. Any other panel is left alone.
        /// </summary>
        private void DesignDashboard_Click(Dashboard dashboard) {
            if (UtilityDashboardPanel.Design(dashboard, (UpdatedDashboard) => {
                    Client.Save(UpdatedDashboard, "Dashboard updated by user.");
                })) {
                if (PanelHost.CurrentPanel is UtilityDashboardPanel panel) {
                    if (panel.Dashboard.ID == dashboard.ID) {
                        LoadWindow(CurrentButton, () => CreateDashboardPanel(dashboard));
                    }
                }
            }
        }
        
        /// <summary>
        /// Without a selected tab, the call is logged and ignored. The grid is scoped to the
        /// current tab's header, and OnChanged only sets a flag, so the tabs are rebuilt once,
        /// after the dialog closes, and only if something changed.
        /// </summary>
        private void ManageDashboards(PanelAction action) {
            if (CurrentTab is null) {
                Logger.Send(LogType.Error, "", "Error: no tab selected for ManageDashboards()");    
                return;
            }

            var changed = false;
            var grid = new DashboardGrid() {
                Section = CurrentTab.Header?.ToString() ?? ""
            };
            grid.OnChanged += (_, _) => { changed = true; };
         
            var masterList = new MasterList(typeof(Dashboard),null, null, false, null, grid); 
            masterList.ShowDialog();
            
            if ( changed )
            {
                RefreshTabs();
            }
        }
        
        /// <summary>
        /// Keeps a single console instance. The Closing handler clears the field, so the next click
        /// creates a fresh console instead of showing a closed one.
        /// </summary>
        private void Console_Click(object sender, RoutedEventArgs a) {
            if (_console == null) {
                _console = new DesktopConsole("Console");
                _console.Closing += (o, args) => {
                    _console = null;
                };
            }
            _console.Show();
        }

        private void RefreshMenu_Click(object sender, RoutedEventArgs e) {
            PanelHost.Refresh();
        }
        
        /// <summary>
        /// The shell "open" verb lets the location be either a folder or a document. The button is
        /// only visible when that location exists, as set in AfterLogin.
        /// </summary>
        private void Library_Click(object sender, RoutedEventArgs e) {
            var startInfo = new ProcessStartInfo {
                FileName = App.DatabaseSettings.LibraryLocation,
                UseShellExecute = true,
                Verb = "open"
            };
            Process.Start(startInfo);
        }

        /// <summary>
        /// Notifications are reloaded only when the dialog is confirmed.
        /// </summary>
        private void SendNotificationClick(object sender, RoutedEventArgs e) {
            var form = new NotificationForm() { Description = "" };

            if (form.ShowDialog() == true)
            {
                ReloadNotifications();
            }   
        }

        /// <summary>
        /// Edits the first stored company record, or a new unsaved one when none exists.
        /// </summary>
        private void CompanyInformation_Click(object sender, RoutedEventArgs e) {
            var client = new Client<CompanyInformation>();
            var list = client.Load(null, (SortOrder<CompanyInformation>)null);
            var information = list.FirstOrDefault() ?? new CompanyInformation();
            
            new DynamicDataGrid<CompanyInformation>().EditItems(new CompanyInformation[] { information }, null);
        }
        
        /// <summary>
        /// No menu appears when no tab is selected. PanelHost fills the menu and it opens
        /// immediately.
        /// </summary>
        private void Setup_Click(object sender, RoutedEventArgs e) {
            if (_ribbon.SelectedTabItem == null) return;

            var menu = new ContextMenu();

            PanelHost.InitialiseSetupMenu(menu);
            
            menu.IsOpen = true;
        }

        /// <summary>
        /// Once the issues window returns, the support ticket status is checked again; any failure
        /// is shown as an error.
        /// </summary>
        private void Issues_Click(object sender, RoutedEventArgs e) {
            try { 
                IssuesWindow.Execute();
                CheckSupportTicketStatus();
            } catch (Exception ex) {
                MessageWindow.ShowError("Could not load issues.", ex);
            }
        }

        /// <summary>
        /// Looks for the executable in a subfolder next to the running assembly and does nothing if
        /// the file is absent.
        /// </summary>
        private void Mobile_Click(object sender, RoutedEventArgs args)
        {
            string filename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "",
                "PRSAvalonia", "PRS.Avalonia.Desktop.exe");
            if (File.Exists(filename))
            {
                Process.Start(new ProcessStartInfo(filename, ""));
            }
        }

        /// <summary>
        /// Builds a form instance from the template, copying its description and stamping the start
        /// time, and creates a new entity for it. model.Update is called only when the editor
        /// returns true.
        /// </summary>
        private void StartForm<TEntityForm, TEntity, TEntityLink>(DigitalForm form) 
            where TEntityForm: BaseEntityForm<TEntity, TEntityLink, TEntityForm>, new() 
            where TEntity : Entity, new() 
            where TEntityLink: EntityLink<TEntity>, new()
        {
            TEntityForm f = new();
            f.Form.CopyFrom(form);
            f.Description = form.Description;
            f.FormStarted = DateTime.Now;
            
            var entity = DFUtils.NewEntity<TEntityForm, TEntity, TEntityLink>(form);
            
            if (DynamicFormEditWindow.EditDigitalForm(f, out IDigitalFormDataModel model, entity))
            {
                model.Update();
            }            
        }
        
    }
}
