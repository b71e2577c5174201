using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using Fluent;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public partial class MainWindow : RibbonWindow, IPanelHostControl
    {
        /// <summary>The filter of the task-tracking menu, created when the menu is first opened.</summary>
        private TrackingKanbanFilterItemComponent TrackingKanbanFilterComponent => _trackingKanbanFilterComponent ??= new();

        /// <summary>
        /// True when the logged-in employee has time sheets from before today that are not yet
        /// confirmed (their daily reports are outstanding) and may not bypass them. With refresh
        /// the time sheets are queried again first; otherwise the last query is used.
        /// </summary>
        private bool OutstandingDailyReports(bool refresh)
        {
            if (ClientFactory.UserGuid == Guid.Empty || Security.IsAllowed<BypassOutstandingDailyReports>())
                return false;
            if (refresh || _timesheets == null)
                RefreshTimeSheets();
            return _timesheets?.Rows.Any(r => r.Get<TimeSheet, DateTime>(x => x.Date).Date < DateTime.Today) == true;
        }

        /// <summary>
        /// Support tickets are kept by the maker's support desk, which this program does not reach,
        /// so there is no ticket status to show.
        /// </summary>
        private void CheckSupportTicketStatus()
        {
        }

        /// <summary>
        /// Lists the logged-in employee's open notifications beside the panel and starts the
        /// two-minute heartbeat that reloads them; the list is hidden when there are none.
        /// </summary>
        private void ReloadNotifications()
        {
            var open = App.EmployeeID == Guid.Empty || !Security.CanView<Notification>()
                ? Array.Empty<Notification>()
                : Client.Query(
                        Filter<Notification>.Where(x => x.Employee.ID).IsEqualTo(App.EmployeeID)
                            .And(x => x.Closed).IsEqualTo(DateTime.MinValue),
                        Columns.None<Notification>().Add(x => x.ID).Add(x => x.Title))
                    .ToObjects<Notification>().ToArray();
            Notifications.ItemsSource = open;
            Notifications.Visibility = open.Any() ? Visibility.Visible : Visibility.Collapsed;
            DockingGrid.ColumnDefinitions[1].Width = GridLength.Auto;
            DockingGrid.ColumnDefinitions[2].Width = GridLength.Auto;
            NotificationsWatchDog.IsEnabled = App.EmployeeID != Guid.Empty;
        }

        private void ReceiveNotification(Notification notification)
        {
            // Pushed notifications arrive on the transport's thread.
            Dispatcher.Invoke(ReloadNotifications);
        }

        private void Notifications_Tick(object? sender, EventArgs e)
        {
            ReloadNotifications();
        }

        // The open panel's actions and reports go into the Actions and Print groups of the tab it
        // was opened from; its setup actions are offered by the Setup button's menu.

        private RibbonGroupBox? CurrentGroup(string header) =>
            CurrentTab is null ? null : FindRibbonBar(CurrentTab, x => Equals(x.Header, header));

        public IEnumerable<IPanelActionItem> CreateSetupActions() => Array.Empty<IPanelActionItem>();

        public void ClearActions()
        {
            foreach (var module in CurrentModules)
                (module.Parent as RibbonGroupBox)?.Items.Remove(module);
            CurrentModules.Clear();
        }

        public void CreatePanelAction(PanelAction action)
        {
            if (CurrentGroup("Actions") is not { } group)
                return;
            FrameworkElement element;
            if (action.OnPopulate != null)
            {
                var drop = new Fluent.DropDownButton { Header = action.Caption, LargeIcon = action.IconSource, MinWidth = 60 };
                drop.DropDownOpened += (o, e) => drop.ItemsSource = action.Populate()?.Select(entry =>
                {
                    var item = new Fluent.MenuItem { Header = entry.Caption, Icon = entry.Image };
                    item.Click += (_, _) => entry.Execute();
                    return item;
                }).ToArray();
                element = drop;
            }
            else
            {
                var button = new Fluent.Button { Header = action.Caption, Icon = WrapRibbonIcon(action.IconSource), LargeIcon = WrapRibbonIcon(action.IconSource), MinWidth = 60 };
                button.Click += (o, e) => action.Execute();
                element = button;
            }
            if (action.Menu != null)
                element.ContextMenu = action.Menu;
            group.Items.Add(element);
            CurrentModules.Add(element);
        }

        public void ClearReports()
        {
            if (CurrentGroup("Print") is not { } print)
                return;
            print.Items.Clear();
            print.Visibility = Visibility.Collapsed;
        }

        public void CreateReport(PanelAction action)
        {
            if (CurrentGroup("Print") is not { } print)
                return;
            var button = new Fluent.Button { Header = action.Caption, Icon = WrapRibbonIcon(action.IconSource), LargeIcon = WrapRibbonIcon(action.IconSource), MinWidth = 60 };
            if (action.Menu != null)
                button.ContextMenu = action.Menu;
            button.Click += (o, e) => action.Execute();
            print.Items.Add(button);
            print.Visibility = Visibility.Visible;
        }
    }
}
