/*
 * Hosts the customer list beside a tab control of per-customer grids and keeps them in step.
 * Selecting customers stores the first selected row in _customer. The visible tab's grid, when it
 * implements ICustomerGrid, is then given that customer and refreshed shortly afterwards, and
 * switching tabs does the same for the newly shown tab. Split-panel layout is loaded from user
 * settings in Setup and saved on every change, and its view also chooses the ColumnsTag for the
 * customer grid. Setup must run before SplitPanel_OnChanged, which writes to the settings Setup
 * loads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for CustomerPanel.xaml
    /// </summary>
    public partial class CustomerPanel : UserControl, IPanel<Customer>
    {
        
        private enum PageIndex
        {
            Contacts = 0,
            Spreadsheets = 1,
        }
        
        public CustomerPanel()
        {
            InitializeComponent();
        }

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        private CustomerPanelSettings settings = null!;
        
        /// <summary>
        /// Reports the customer grid's selected rows under the Customer entity name.
        /// </summary>
        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>
            {
                { CoreUtils.EntityName(typeof(Customer)), Customers.SelectedRows }
            };
        }

        private Customer? _customer = null!;

        public void Setup()
        {
            settings = new UserConfiguration<CustomerPanelSettings>("").Load();

            SplitPanel.View = settings.View;
            SplitPanel.AnchorWidth = settings.AnchorWidth;

            // Only the horizontal split gets its own tag, "SplitHorizontal"; every other view
            // shares the empty tag.
            Customers.ColumnsTag = settings.View switch
            {
                DynamicSplitPanelView.SplitHorizontal => settings.View.ToString(),
                _ => ""
            };
            
            Customers.Refresh(true, false);
            CustomerContacts.Refresh(true, false);
            CustomerSpreadsheets.Refresh(true, false);
            CustomerActivities.Refresh(true, false);
            CustomerProducts.Refresh(true, false);
        }

        public void Shutdown(CancelEventArgs cancel)
        {
            
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
            AccountsSetupActions.Standard(host);

            host.CreateSetupActionIfCanView<CustomerStatus>("Customer Statuses", PRS.Shared.Lucide.user, (action) =>
            {
                var editor = new ObmeLor.DynamicGrid.MasterList(typeof(CustomerStatus));
                editor.ShowDialog();
            });

            host.CreateSetupSeparator();
            
            AccountsSetupActions.CustomerSpreadsheetTemplates(host);
            
            // Post actions get a data model built from the current selection, and the customer
            // grid is refreshed afterwards.
            PostUtils.CreateToolbarButtons<Customer>(
                host,
                ()=> DataModel(Selection.Selected) as IDataModel<Customer>,
                ()=> Customers.Refresh(false, true));

        }

        public void Refresh()
        {
            Customers.Refresh(true, true);
        }

        public string SectionName => "Customers";
        
        /// <summary>
        /// Collects the ID of each customer row covered by the selection and filters the model to
        /// that ID list.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            var ids = Customers.ExtractValues(x => x.ID, selection).ToArray();
            
            return new BaseDataModel<Customer>(
                FilterBuilder.InList<Customer, Guid>(Filter<Customer>.Where(x => x.ID), ids));
        }

        public void Heartbeat(TimeSpan time)
        {
            
        }

        public Type DataType() => typeof(Customer);
        
        /// <summary>
        /// A null grid means the tab holds no customer grid, so nothing is refreshed.
        /// </summary>
        private void RefreshSubPage(ICustomerGrid? grid)
        {
            if (grid == null)
                return;

            Logger.Send(LogType.Information, ClientFactory.UserID, $"CustomerPanel: RefreshSubPage({CoreUtils.EntityName(grid.GetType())})");
            
            grid.Customer = _customer!;
            
            // Need to do the refresh from a timer so that the list collapses _before_
            // the grid refreshes - otherwise, it'll query the server and then refresh immediately,
            // and repeat - causing a noticeable lag.
            
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            // Stopping on the first tick makes each timer fire once; each call creates its own
            // timer, so quick successive selections each trigger their own refresh.
            timer.Tick += (o, e) =>
            {
                timer.Stop();
                grid.Refresh(!grid.IsReady, true);
            };
            timer.Start();
        }

        private void SplitPanel_OnChanged(object sender, DynamicSplitPanelSettings e)
        {
            settings.View = SplitPanel.View;
            settings.AnchorWidth = SplitPanel.AnchorWidth;
            new UserConfiguration<CustomerPanelSettings>("").Save(settings);

            var newTag = settings.View switch
            {
                DynamicSplitPanelView.SplitHorizontal => settings.View.ToString(),
                _ => ""
            };
            // Reloading only when the tag actually changes, such as Combined to SplitHorizontal,
            // avoids a refresh when only AnchorWidth changes or the view moves between views
            // sharing the empty tag.
            if (Customers.ColumnsTag != newTag)
            {
                Customers.ColumnsTag = newTag;
                Customers.Refresh(true, true);
            }
        }

        private void CustomerDetails_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // The TabItem test skips SelectionChanged events that bubble up from other
                // selectors inside the tabs, and hidden tabs are not refreshed.
                if (e.AddedItems[0] is TabItem tab && tab.Visibility == Visibility.Visible)
                {
                    RefreshSubPage(tab.Content as ICustomerGrid);
                }
            }
        }

        private void Customers_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            var firstRow = e.Rows?.FirstOrDefault();
            // With no selected rows a new empty Customer is used, so the sub-grids receive it
            // instead of the previously selected customer.
            _customer = firstRow?.ToObject<Customer>() ?? new Customer();

            Dispatcher.Invoke(() =>
            {
                RefreshSubPage(CustomerDetails.SelectedContent as ICustomerGrid);
            });
        }
    }
}
