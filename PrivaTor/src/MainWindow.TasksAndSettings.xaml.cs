/*
 * Provides the main window's handlers for picking the task the user is tracking time against, and
 * for the settings, tools and session buttons. SelectTask_Click builds a context menu of the
 * user's open kanbans. Picking an item goes through TrackingKanbanMenuItem_Click to
 * SetTrackingKanban, which closes off the current Assignment and saves a new one for the chosen
 * task. The current assignment is kept in _kanbantrackingassignment. Menu building reads it to
 * check the current task and to offer View Task, and SetTrackingKanban replaces or clears it. The
 * remaining handlers refresh docked panels when they are shown, open configuration dialogs and
 * editors, and run login, logout, update and exit.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

using Selnoto.Classes;

using Fluent;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.WPF;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using PrivaTor.Configuration;

using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using System.Windows.Forms.VisualStyles;
using AvalonDock;
using AvalonDock.Controls;
using AvalonDock.Layout;
using DeviceId;
using ObmeLor.Integration;
using ObmeLor.Logging;
using ObmeLor.Wpf;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Extensions.ColumnFilter.Version2;
using Newtonsoft.Json;
using PrivaTor.Forms;
using PrivaTor.Panels;
using Syncfusion.Pdf;
using Window = System.Windows.Window;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;

namespace PrivaTor
{
    public partial class MainWindow : IPanelHostControl
    {

        /// <summary>
        /// A new menu is built on every click, so its items and check marks always match the
        /// current subscriptions and the currently tracked task.
        /// </summary>
        private void SelectTask_Click(object sender, RoutedEventArgs e)
        {

            var menu = new ContextMenu();

            var otherTasksMenu = new MenuItem()
            {
                Header = "Other Tasks"
            };
            var waitingTasksMenu = new MenuItem()
            {
                Header = "Waiting Tasks"
            };

            // The wait cursor stays on until the method returns, because the using declaration
            // disposes it at the end of scope.
            using var wait = new WaitCursor();

            // Matches only the logged-in user's subscriptions whose kanban still has both
            // Completed and Closed at DateTime.MinValue.
            var criteria =
                Filter<KanbanSubscriber>
                    .Where(x => x.Employee.User.ID).IsEqualTo(ClientFactory.UserGuid)
                    .And(x => x.Kanban.Completed).IsEqualTo(DateTime.MinValue)
                    .And(x => x.Kanban.Closed).IsEqualTo(DateTime.MinValue);

            var filter = TrackingKanbanFilterComponent.GetFilter();

            // A null filter leaves the criteria as they are; otherwise only kanbans whose IDs are
            // returned by the filter query are kept.
            if (filter != null)
                criteria = criteria.And(x => x.Kanban.ID).InQuery(filter, x => x.ID);

            // Only the columns needed for labels and grouping are fetched, sorted by kanban
            // number, so each group lists in number order.
            foreach (var subscriber in Client.Query<KanbanSubscriber>(criteria,
                         Columns.None<KanbanSubscriber>().Add(x => x.Kanban.ID).Add(x => x.Kanban.Number)
                             .Add(x => x.Kanban.Title).Add(x => x.Kanban.Status).Add(x => x.Assignee),
                         new SortOrder<KanbanSubscriber>(x => x.Kanban.Number)).ToObjects<KanbanSubscriber>())
            {
                // A subscription the user is not assigned to goes to Other Tasks, an assigned one
                // in Waiting status goes to Waiting Tasks, and every other assigned one goes to
                // the top level. For example, an assigned kanban with status Waiting ends up in
                // the Waiting Tasks submenu.
                ItemsControl itemsControl;
                if (!subscriber.Assignee) itemsControl = otherTasksMenu;
                else if (subscriber.Kanban.Status == KanbanStatus.Waiting) itemsControl = waitingTasksMenu;
                else itemsControl = menu;

                CreateTaskMenu(itemsControl, $"{subscriber.Kanban.Number} {subscriber.Kanban.Title}", subscriber.Kanban.ID);
            }

            WPFUtils.AddSeparatorIfNeeded(menu);
            // Submenus are attached only when they received items, so empty groups never appear.
            if (otherTasksMenu.Items.Count > 0) menu.Items.Add(otherTasksMenu);
            if (waitingTasksMenu.Items.Count > 0) menu.Items.Add(waitingTasksMenu);

            WPFUtils.AddSeparatorIfNeeded(menu);
            // Selecting this entry passes Guid.Empty to SetTrackingKanban, which stops tracking.
            CreateTaskMenu(menu, "(No Task Selected)", Guid.Empty);

            // View Task is offered only while an assignment exists for a non-empty task ID.
            if (_kanbantrackingassignment != null && _kanbantrackingassignment.Task.ID != Guid.Empty)
            {
                WPFUtils.AddItem(menu, "View Task", null, _kanbantrackingassignment.Task.ID, ViewTrackingKanban_Click, true);
            }

            WPFUtils.AddSeparatorIfNeeded(menu);
            var menuItem = WPFUtils.AddItem(menu, TrackingKanbanFilterComponent.Text, TrackingKanbanFilterComponent.Image, null, true);
            
            TrackingKanbanFilterComponent.PopulateMenu(menuItem);

            // Keeps references to the filter item and to the menu itself in fields for later use.
            _trackingKanbanFilterMenu = menuItem;

            menu.IsOpen = true;
            _trackingKanbanMenu = menu;
        }

        private void ViewTrackingKanban_Click(Guid guid)
        {
            // Loads the full editor columns for this one kanban; if no kanban has that ID, nothing
            // opens.
            var kanban = Client.Query<Kanban>(Filter<Kanban>.Where(x => x.ID).IsEqualTo(guid), DynamicGridUtils.LoadEditorColumns<Kanban>(null))
                .ToObjects<Kanban>().FirstOrDefault();
            if (kanban is null) return;
            DynamicGridUtils.CreateDynamicGrid<Kanban>(typeof(DynamicGrid<>)).EditItems([kanban]);

        }
        
        /// <summary>
        /// The label is updated first, even when the same task is chosen again and nothing else
        /// changes.
        /// </summary>
        private void SetTrackingKanban(Guid kanbanID, string header)
        {
            SelectedTaskName.Content = header;

            var changed = false;
            if (_kanbantrackingassignment != null)
            {
                // Moves the current assignment's finish time forward to now and saves it, so the
                // recorded time runs up to the switch. Because a new assignment starts with finish
                // set two minutes after its start, a switch within those two minutes leaves the
                // finish unchanged.
                if (_kanbantrackingassignment.Actual.Finish < DateTime.Now.TimeOfDay)
                {
                    _kanbantrackingassignment.Actual.Finish = DateTime.Now.TimeOfDay;
                    Client.Save(_kanbantrackingassignment, "");
                }
                // Guid.Empty drops the assignment. Choosing the already tracked ID keeps the same
                // assignment, and only a different ID sets changed. Example: tracking A and
                // choosing B saves A's finish and then creates a new assignment for B.
                if (kanbanID == Guid.Empty)
                    _kanbantrackingassignment = null;
                else if (_kanbantrackingassignment.Task.ID != kanbanID)
                    changed = true;
            }
            else if (kanbanID != Guid.Empty)
                changed = true;

            if (changed)
            {
                // The kanban is loaded only to read its type's activity ID. If the kanban is
                // missing or that ID is empty, Activity is left unset.
                var kanban = Client.Query<Kanban>(Filter<Kanban>.Where(x => x.ID).IsEqualTo(kanbanID), Columns.None<Kanban>().Add(x => x.Type.Activity.ID)).ToObjects<Kanban>().FirstOrDefault();

                _kanbantrackingassignment = new Assignment();
                _kanbantrackingassignment.Task.ID = kanbanID;
                _kanbantrackingassignment.Employee.ID = App.EmployeeID;
                _kanbantrackingassignment.Title = header;
                _kanbantrackingassignment.Date = DateTime.Today;
                _kanbantrackingassignment.Actual.Start = DateTime.Now.TimeOfDay;
                // Gives the new assignment a two-minute span from now until a later switch extends
                // it.
                _kanbantrackingassignment.Actual.Finish = DateTime.Now.TimeOfDay.Add(new TimeSpan(0, 2, 0));

                var activityID = kanban?.Type.Activity.ID ?? Guid.Empty;
                if (activityID != Guid.Empty)
                    _kanbantrackingassignment.Activity.ID = activityID;

                Client.Save(_kanbantrackingassignment, "");
            }
        }

        private void ClearTrackingKanban()
        {
            SetTrackingKanban(Guid.Empty, "(No Task Selected)");
        }
        /// <summary>
        /// Each item carries its (title, id) pair. It is shown checked when id equals the tracked
        /// assignment's task ID.
        /// </summary>
        private void CreateTaskMenu(ItemsControl? menu, string title, Guid id)
        {
            WPFUtils.AddCheckMenuItem(menu, title, (title, id), TrackingKanbanMenuItem_Click, _kanbantrackingassignment?.Task.ID == id);
        }
        
        /// <summary>
        /// Only a click that checks an item changes tracking; unchecking does nothing.
        /// </summary>
        private void TrackingKanbanMenuItem_Click((string Title, Guid ID) tuple, bool isChecked)
        {
            if (isChecked) SetTrackingKanban(tuple.ID, tuple.Title);
        }

        private void DockPanelBorder_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            // Only a Border becoming visible triggers a refresh; hiding does nothing.
            if (sender is not Border border || !border.IsVisible) return;

            // Uses the child itself when it is an IDockPanel, otherwise the first IDockPanel found
            // among its visual descendants.
            var panel = border.Child as IDockPanel ?? border.Child?.FindVisualChildren<FrameworkElement>(true).OfType<IDockPanel>().FirstOrDefault();

            panel?.Refresh();
        }

        private void DockPanel_OnIsActiveChanged(object sender, EventArgs e)
        {

            if (sender is not LayoutAnchorable anchor)
                return;

            var content = anchor.Content as DependencyObject;

            
            
            var panel = content as IDockPanel ?? content?.FindVisualChildren<FrameworkElement>(true).OfType<IDockPanel>().FirstOrDefault();

            if (panel is null) return;

            // Refreshes only when the anchorable is both active and visible, so deactivating a
            // pane or activating a hidden one does not reload it.
            if (anchor.IsActive && anchor.IsVisible) panel.Refresh();

        }

        private void _ribbon_OnPreviewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the double click handled in the preview phase stops later handlers in the
            // routing from acting on it.
            e.Handled = true;
        }

        private enum DatabaseConfigurationResult
        {
            RestartRequired,
            RestartNotRequired,
            Cancel
        }

        private DatabaseConfigurationResult ShowDatabaseConfiguration()
        {
            var form = new DataBaseConfiguration();
            if (form.ShowDialog() == true)
            {
                // Reloads the saved settings just written by the dialog and compares them with the
                // settings the app is running on.
                var newSettings = new LocalConfiguration<DatabaseSettings>(App.Profile).Load(true);
                DatabaseConfigurationResult result;
                if (newSettings.RestartRequired(App.DatabaseSettings))
                {
                    result = DatabaseConfigurationResult.RestartRequired;
                }
                else
                {
                    result = DatabaseConfigurationResult.RestartNotRequired;
                }

                // If we can apply color scheme just through this setting, then do so.
                if (newSettings.DatabaseType == DatabaseType.Client &&
                    newSettings.ColorScheme != App.DatabaseSettings.ColorScheme)
                {
                    // Only the color scheme is applied live, and only for the Client database
                    // type; any other change waits for a restart.
                    App.DatabaseSettings.ColorScheme = newSettings.ColorScheme;
                    ApplyColorScheme();
                    
                }

                return result;
            }
            else
            {
                return DatabaseConfigurationResult.Cancel;
            }
        }

        private void DatabaseSettings_OnClick(object sender, RoutedEventArgs e)
        {
            // Both Cancel and RestartNotRequired end silently; only RestartRequired shows the
            // message.
            if (ShowDatabaseConfiguration() == DatabaseConfigurationResult.RestartRequired)
            {
                MessageBox.Show("Please restart the application to apply these changes!");
            }
        }

        private void CompanyInformation_OnClick(object sender, RoutedEventArgs e)
        {
            var client = new Client<CompanyInformation>();
            // Edits the first company record returned, or a new empty one when none exist.
            var info = client.Load(null, null, null).FirstOrDefault();
            if (info == null)
                info = new CompanyInformation();

            var editor = new DynamicDataGrid<CompanyInformation>();
            editor.EditItems(new[] { info }, null, false);
        }

        private void SecurityDefaultsButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new GlobalTokenWindow();
            window.ShowDialog();
            // Security is reset after the dialog closes, whatever the dialog's result.
            Security.Reset();
        }

        private void SystemLogsButton_OnClick(object sender, RoutedEventArgs e)
        {
            var path = CoreUtils.GetLogFile();

            // Opens the log in Notepad through the shell, or reports the path when the file is
            // missing.
            if (File.Exists(path))
                Process.Start(new ProcessStartInfo("notepad.exe", path)
                {
                    Verb = "open",
                    UseShellExecute = true
                });
            else
                MessageBox.Show($"{path} does not exist!");
        }

        private void CheckForUpdates_OnClick(object sender, RoutedEventArgs e)
        {
            // The window closes only if the update check returns true, or if the user agrees to
            // rerun the installer and DownloadAndRunInstaller returns true.
            if (SupportUtils.CheckForUpdates())
                Close();
            else
                if (MessageWindow.ShowYesNo("You appear to be using the latest version already!\n\nRun the installer anyway?", "Update") && 
                    SupportUtils.DownloadAndRunInstaller())
                    Close();
        }

        private void OpenSupportSession_OnClick(object sender, RoutedEventArgs e)
        {
            SupportUtils.OpenSupportSession();
        }

        private void DocumentTypeList_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new MasterList(typeof(DocumentType), null, null, false, null);
            window.ShowDialog();
        }

        private void EventList_Click(object sender, RoutedEventArgs e)
        {
            var list = new MasterList(typeof(Event), null, null, false, null);
            list.ShowDialog();
        }

        private void EditDetailsButton_OnClick(object sender, RoutedEventArgs e)
        {
            var client = new Client<Employee>();
            // Employee is null when no employee is linked to the current user.
            var employee = client.Query(Filter<Employee>.Where(x => x.User.ID).IsEqualTo(ClientFactory.UserGuid)).Rows
                .FirstOrDefault()?.ToObject<Employee>();

            var config = new MyDetailsConfiguration(employee);
            config.User = ClientFactory.UserGuid;

            var buttons = new DynamicEditorButtons();
            // The password is saved on a User object carrying only the ID and the new password. A
            // cancelled dialog or a null password saves nothing.
            buttons.Add<MyDetailsConfiguration>("Change Password", null, config, (form, item) =>
            {
                var cfg = item as MyDetailsConfiguration;
                var password = new ChangePassword(cfg.User);
                if (password.ShowDialog() == true)
                    if (password.Password != null)
                    {
                        var change = new User();
                        change.SetID(cfg.User);
                        ChangePassword.ChangeUserPassword(change, password.Password);
                        new Client<User>().Save(change, "Changed Password");
                        MessageBox.Show("Password changed!");
                    }
            });

            var editor = new DynamicEditorForm(typeof(MyDetailsConfiguration), null, buttons, null, false);

            // Without a linked employee, every editor field is disabled, and OK saves nothing.
            if (employee is null)
                editor.OnFormCustomiseEditor += (form, items, column, editor) =>
                {
                    editor.Editable = Editable.Disabled;
                };

            editor.Items = [config];

            if (editor.ShowDialog() == true)
            {
                if (employee != null)
                {
                    // Copies the edited values back onto the loaded employee before saving it.
                    config.SaveTo(employee);

                    new Client<Employee>().Save(employee, "Edited by user");
                }
            }
        }

        private void LogoutButton_OnClick(object sender, RoutedEventArgs e)
        {
            Logout();
        }

        private void LoginButton_OnClick(object sender, RoutedEventArgs e)
        {
            var result = DoLogin();
            // Only Success runs AfterLogin; every other status is ignored.
            switch (result)
            {
                case ValidationStatus.Success:
                    AfterLogin();
                    break;

                default:
                    break;
            }
        }

        private void ExitButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
