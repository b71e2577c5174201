/*
 * Shows purchase orders as a dashboard widget grid with PO number, supplier, balance and due date
 * columns, each row coloured by its due date against today. Every row has a menu built on demand.
 * It has fixed items to refresh, change the due date in a small modal window, open a reminder
 * email through a mailto link and manage custom modules. Script modules are fetched from the
 * server in the background and added to the menu when the query returns. Modules run against a
 * PurchaseOrderDataModel wrapping the row's order, and a module that returns true refreshes the
 * grid. Setup adds the menu column and starts the first load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using PRS.Shared;
using PrivaTor.Configuration;
using ListBox = System.Windows.Controls.ListBox;
using Menu = System.Windows.Controls.Menu;

namespace PrivaTor.Dashboards
{
    /// <summary>
    /// Has no settings of its own; it only fills the properties type argument for the widget and
    /// its element.
    /// </summary>
    public class OpenPurchaseOrdersDashboardProperties : IUserConfigurationSettings, IDashboardProperties
    {

    }

    /// <summary>
    /// Registers the widget under the Accounts widget group with its properties type; it needs no
    /// body.
    /// </summary>
    public class OpenPurchaseOrdersDashboardElement : DashboardElement<OpenPurchaseOrdersDashboard, PrivaTor.WidgetGroups.Accounts, OpenPurchaseOrdersDashboardProperties>
    {
    }

    /// <summary>
    /// Wraps a single order so that scripts and the module manager receive it under the name
    /// "PurchaseOrder".
    /// </summary>
    public class PurchaseOrderDataModel: DataModel
    {
        public PurchaseOrder PurchaseOrder { get; }
        
        public PurchaseOrderDataModel(PurchaseOrder po)
        {
            PurchaseOrder = po;
        }

        public override string Name => "PurchaseOrder";
    }

    public class OpenPurchaseOrdersDashboard : DynamicDataGrid<PurchaseOrder>, IDashboardWidget<PrivaTor.WidgetGroups.Accounts, OpenPurchaseOrdersDashboardProperties>
    {
        public void Setup()
        {
            // Adds the per-row menu column and then triggers the first load.
            ActionColumns.Add(new DynamicMenuColumn(CreateMenu, GetStatus));
            Refresh(true, true);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            
            // Clearing after the base call leaves only column selection, filtering and the record
            // count on, so the grid itself offers no add, edit or delete.
            options.Clear();
            options.SelectColumns = true;
            options.FilterRows = true;
            options.RecordCount = true;
        }

        private DynamicMenuStatus GetStatus(CoreRow row)
        {
            // Every row's menu is enabled.
            return DynamicMenuStatus.Enabled;
        }
        
        private void CreateMenu(DynamicMenuColumn menu, CoreRow row)
        {                    
            // A null row gets no menu items.
            if (row is null) return;

            // This order is taken when the menu is built and is used by module runs and Customise
            // Modules. The other items read the order again from the clicked row.
            var purchaseOrder = row.ToObject<PurchaseOrder>();
            
            var refreshIcon = Lucide.refresh_cw;
            var calendarIcon = Lucide.calendar;
            var reminderIcon = Lucide.mail_open;
            
            // The query runs on a thread-pool thread. The server filter only asks for visible
            // modules whose Section contains "PurchaseOrder". The local Where keeps the shared
            // "PurchaseOrder" section plus this order's own section. For example, for PO "1234",
            // "PurchaseOrder1234" is kept while "PurchaseOrder5678" passes the server filter but
            // is dropped here.
            Task.Run<IEnumerable<CustomModule>>(() => new Client<CustomModule>().Query(
                    Filter<CustomModule>.Where(x => x.Section).Contains("PurchaseOrder").And(x => x.Visible).IsEqualTo(true))
                .ToObjects<CustomModule>().Where(m => m.Section == "PurchaseOrder" || m.Section == "PurchaseOrder" + purchaseOrder.PONumber).ToArray()).ContinueWith(task =>
            {
                // The continuation runs on the synchronization context captured here, so AddItem
                // is called on the UI thread. task.Result rethrows a failed query into the catch
                // below, which only shows a message.
                try
                {
                    foreach (CustomModule module in (task.Result ?? Enumerable.Empty<CustomModule>()))
                    {
                        menu.AddItem(module.Name, Lucide.script, (r) =>
                                                                         {
                                                                             try
                                                                             {
                                                                                 // The grid is refreshed only when the script returns
                                                                                 // true. An exception shows its message and leaves
                                                                                 // the grid as it is.
                                                                                 if (ScriptDocument.RunCustomModule(new PurchaseOrderDataModel(purchaseOrder), new(), module.Script))
                                                                                 {
                                                                                     Refresh();
                                                                                 }
                                                                             }
                                                                             catch (Exception e)
                                                                             {
                                                                                 MessageBox.Show( e.Message);
                                                                             }
                        });
                    }                
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error loading modules: " + e.Message);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
            menu.AddItem("Refresh ", refreshIcon, (r) =>
            {
                // Re-queries the grid through the parameterless Refresh, which calls
                // Refresh(false).
                this.Refresh();
            });
            menu.AddItem("Update due date ", calendarIcon, (r) =>
            {
                var po = r.ToObject<PurchaseOrder>();
                
                // A small fixed-size modal window built in code, holding a date picker and OK and
                // Cancel buttons.
                var window = new Window()
                {
                    Title = "Select New Due Date for Order: "+po.PONumber,
                    Width = 450,
                    Height = 120,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ResizeMode = ResizeMode.NoResize
                };
                
                var stackPanel = new StackPanel { Margin = new Thickness(10) };                
                
                // The picker starts on the order's current due date.
                var datePicker = new DatePicker { SelectedDate =  po.DueDate};
                                
                var okButton = new Button { Content = "OK", Width = 60, Margin = new Thickness(5) };
                var cancelButton = new Button { Content = "Cancel", Width = 60, Margin = new Thickness(5) };
                
                var buttonsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                buttonsPanel.Children.Add(okButton);
                buttonsPanel.Children.Add(cancelButton);
                
                stackPanel.Children.Add(datePicker);                
                stackPanel.Children.Add(buttonsPanel);                
                window.Content = stackPanel;
                
                okButton.Click += (s, e) =>
                {
                    // OK without a date closes the window without saving. With a date, OK sets
                    // DueDate, saves through the grid and refreshes, and the window closes in both
                    // cases.
                    if (datePicker.SelectedDate is not null)
                    {
                        po.DueDate = datePicker.SelectedDate.Value;
                        SaveItem(po);
                        this.Refresh();
                    }

                    window.Close();
                };
                
                cancelButton.Click += (s, e) =>
                {
                    window.Close();
                };
                
                // ShowDialog blocks until one of the buttons closes the window.
                window.ShowDialog();
            });
            menu.AddItem("Send Reminder", reminderIcon, (r) =>
            {
                try
                {
                    var po = r.ToObject<PurchaseOrder>();
                    string email = "";
                    // Looks up the supplier by the order's supplier ID, loading only the ID and
                    // Email columns. No match or a blank email stops with a message.
                    List<Supplier> sup = Client.Query<Supplier>(Filter<Supplier>.Where(x => x.ID).IsEqualTo(po.Supplier.ID), Columns.None<Supplier>().Add<Guid>(x => x.ID).Add<string>(x => x.Email)).ToList<Supplier>();
                    if (sup.Any())
                    {
                        email = sup.First().Email;
                    }
                    if (string.IsNullOrWhiteSpace(email))
                    {
                        MessageBox.Show("Supplier email not found.");
                        return;
                    }

                    var subject = "Purchase Order Reminder - " + po.PONumber;
                    // The verbatim interpolated string keeps its line breaks and leading spaces,
                    // so they become part of the email body.
                    var body = $@"
                    Dear {po.Supplier.Name},

                   

                    PO Number: {po.PONumber}
                    Description: {po.Description}
                    Due Date: {po.DueDate}


                    ";

                    // The subject and body are escaped so that spaces, newlines and '&' do not
                    // break the mailto query. The shell then hands the link to the default mail
                    // handler, and nothing is sent from here.
                    var mailto = $"mailto:{email}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
                    Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
                } catch (Exception ex)
                {
                    // Any failure shows the full exception text.
                    MessageBox.Show(ex.ToString());
                }
            });
            menu.AddSeparator();
            // Uses the order taken when the menu was built, not the one read again from r.
            menu.AddItem("Customise Modules", Lucide.script, r => { ShowModuleConfig(r.ToObject<PurchaseOrder>()); });
            menu.AddSeparator();
        }
        
        private void ShowModuleConfig(PurchaseOrder purchaseOrder)
        {
            CustomModuleManager dialog = new CustomModuleManager();
            // This section includes the PO number, so modules saved from here are tied to one
            // order. The menu above shows them only for the order whose number matches it.
            dialog.Section = "PurchaseOrder"+purchaseOrder.PONumber;
            // Passes the same kind of wrapper that modules receive when run from the row menu.
            dialog.DataModel = new PurchaseOrderDataModel(purchaseOrder);
            dialog.ShowDialog();
        }
        
            
        /// <summary>
        /// Does nothing, so the widget never cancels a shutdown.
        /// </summary>
        public void Shutdown(CancelEventArgs cancel)
        {
        }
        
        public void Refresh()
        {
            // Used by the menu items and by module runs after they change data.
            Refresh(false);
        }
        
        public override DynamicGridColumns GenerateColumns()
        {
            // The grid offers only these four columns.
            DynamicGridColumns columns = new DynamicGridColumns<PurchaseOrder>()
            {
                { x=> x.PONumber},
                { x=> x.SupplierName },
                { x=> x.Balance },
                { x=> x.DueDate },
            };
            
            return columns;
        }
        
        protected override DynamicGridStyle GetRowStyle(CoreRow row, DynamicGridStyle style)
        {
            // The transparent default is replaced in every branch below.
            DynamicGridRowStyle result = new DynamicGridRowStyle()
            {
                Background = new SolidColorBrush(Colors.Transparent),
            };
            
            

            var dueDate = row.Get<PurchaseOrder, DateTime>(po => po.DueDate);
            
            // Today is midnight, so only a due date of exactly midnight today is blue. A due date
            // of 15:00 today counts as future (green), and any date before today is salmon.
            if (DateTime.Today > dueDate)
            {
                result.Background = new SolidColorBrush(Colors.LightSalmon);
            }
            else if (DateTime.Today < dueDate )
            {
                result.Background = new SolidColorBrush(Colors.LightGreen);
            }
            else
            {
                result.Background = new SolidColorBrush(Colors.LightSkyBlue);
            }
                            
            return result;
        }
        
        /// <summary>
        /// These members satisfy IDashboardWidget; this class never raises the two events.
        /// </summary>
        public OpenPurchaseOrdersDashboardProperties Properties { get; set; }
        public event LoadSettings<OpenPurchaseOrdersDashboardProperties> LoadSettings;
        public event SaveSettings<OpenPurchaseOrdersDashboardProperties> SaveSettings;
    }
}
