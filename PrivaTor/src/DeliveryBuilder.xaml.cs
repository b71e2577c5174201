/*
 * Window for building a delivery from barcode scans. A delivery barcode fills in the delivery and
 * purchase order header, and an order item barcode is passed to the Items grid. The print button
 * is enabled only when the Items grid reports the docket is ready. Printing previews a report over
 * a delivery data model and then notifies staff.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Reports;
using ObmeLor.WPF;
using Motorola.Snapi;
using Motorola.Snapi.Constants.Enums;
using Motorola.Snapi.EventArguments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrivaTor;

public partial class DeliveryBuilder : ThemableWindow
{
    /// <summary>
    /// The scan outcomes that Beep maps to scanner feedback.
    /// </summary>
    private enum CodeStatus
    {
        Initialized,
        Opened,
        Closed,
        Added,
        Removed,
        Error,
        NotFound
    }

    /// <summary>
    /// Deliveries that are not completed (Completed equals DateTime.MinValue), loaded once in the
    /// constructor. A delivery completed or created after the window opens is not found by later
    /// scans or by printing.
    /// </summary>
    private readonly CoreTable Deliveries;
    private CoreTable Order;
    private CoreTable OrderItems;
    private DynamicGridRowStyle _rowStyle;
    private Guid _deliveryid = Guid.Empty;
    private Guid _orderid = Guid.Empty;

    /// <summary>
    /// Every CodeStatus value has an entry, so the lookup in Beep cannot fail on a missing key.
    /// </summary>
    private readonly Dictionary<CodeStatus, BeepPattern> BeepList = new()
    {
        { CodeStatus.Initialized, BeepPattern.FastHighLowHighLow },
        { CodeStatus.Opened, BeepPattern.ThreeShortHigh },
        { CodeStatus.Closed, BeepPattern.ThreeShortLow },
        { CodeStatus.Added, BeepPattern.LowHigh },
        { CodeStatus.Removed, BeepPattern.HighLow },
        { CodeStatus.NotFound, BeepPattern.FourLongLow },
        { CodeStatus.Error, BeepPattern.FourShortLow },
    };

    /// <summary>
    /// Indexed by the scanner id of each scan event, so position in the list must match that id.
    /// </summary>
    public List<IMotorolaBarcodeScanner> Scanners = new();

    /// <summary>
    /// Both ids are given initial values here and are replaced when a delivery barcode is scanned.
    /// </summary>
    public DeliveryBuilder(Guid deliveryid, Guid orderid)
    {
        InitializeComponent();
        Deliveries = new Client<Delivery>().Query(Filter<Delivery>.Where(x => x.Completed).IsEqualTo(DateTime.MinValue));
        _deliveryid = deliveryid;
        _orderid = orderid;
        Items.OnChanged += ItemsChanged;

        Items.OnGetRowStyle += Items_GetStyle;
    }

    /// <summary>
    /// Builds one light yellow style from the first default style it sees and reuses it for every
    /// row afterward.
    /// </summary>
    private DynamicGridStyle Items_GetStyle(CoreRow row, DynamicGridStyle defaultstyle)
    {
        return _rowStyle ??= new DynamicGridRowStyle(defaultstyle)
        {
            Background = new SolidColorBrush(Colors.LightYellow)
        };
    }
    private void ItemsChanged(object sender, EventArgs args)
    {
        PrintButton.IsEnabled = Items.DeliveryDocketReady();
    }
    /// <summary>
    /// Turns off the green LED on each listed scanner, then detaches the scan handler before
    /// closing the manager.
    /// </summary>
    private void Window_Unloaded(object sender, RoutedEventArgs e)
    {

        foreach (var scanner in Scanners)
        {
            scanner.Actions.ToggleLed(LedMode.GreenOff);
        }

        BarcodeScannerManager.Instance.DataReceived -= Instance_DataReceived;
        BarcodeScannerManager.Instance.Close();

    }

    /// <summary>
    /// Opened and Closed also set a green or red LED. Every status sounds the pattern mapped to it
    /// on each connected device.
    /// </summary>
    private void Beep(CodeStatus status)
    {
        foreach (var device in BarcodeScannerManager.Instance.GetDevices())
        {
            switch (status)
            {
                case CodeStatus.Opened:
                    device.Actions.ToggleLed(LedMode.GreenOn);
                    break;
                case CodeStatus.Closed:
                    device.Actions.ToggleLed(LedMode.RedOn);
                    break;
            }
            device.Actions.SoundBeeper(BeepList[status]);
        }
    }
    private void WaitBeep()
    {
        foreach (var device in BarcodeScannerManager.Instance.GetDevices())
        {
            device.Actions.ToggleLed(LedMode.YellowOn);
            device.Actions.SoundBeeper(BeepPattern.OneShortHigh);
        }
    }

    /// <summary>
    /// Scan events are raised outside the UI thread, so the check runs through the Dispatcher
    /// before it touches any controls.
    /// </summary>
    private void Instance_DataReceived(object sender, BarcodeScanEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            CheckCode(Scanners[(int)e.ScannerId], e.Data);

        });
    }

    /// <summary>
    /// The delivery test comes first. Because an order item code also contains "Order", a code
    /// containing both "Delivery" and "OrderItem" takes the delivery branch.
    /// </summary>
    private void CheckCode(IMotorolaBarcodeScanner scanner, String code)
    {
        if (code.Contains("Delivery") && code.Contains("Order"))
        {
            // Loaded a Delivery Code
            var parts = code.Split(new string[] { "Delivery", "Order" }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length != 2)
            {
                MessageBox.Show($"Bad Delivery Barcode: {code} -> {String.Join(" / ", parts)}");
            }
            else
            {
                if (!Guid.TryParse(parts[0], out var deliveryid))
                {
                    MessageBox.Show($"Bad Delivery Guid: {parts[0]}");
                }
                else
                {
                    // The delivery id is stored before the order guid is checked, so a bad order
                    // guid still leaves the new delivery id in place.
                    _deliveryid = deliveryid;
                    if (!Guid.TryParse(parts[1], out var orderid))
                    {
                        MessageBox.Show($"Bad Order Guid: {parts[1]}");
                    }
                    else
                    {
                        _orderid = orderid;


                        var delivery_row = Deliveries.Rows.FirstOrDefault(row => row.Get<Delivery, Guid>(x => x.ID, true).Equals(deliveryid));
                        if (delivery_row == null)
                        {
                            MessageBox.Show($"Cannot Find Delivery: {deliveryid}");
                        }
                        else
                        {
                            DeliveryNumber.Text = delivery_row.Get<Delivery, int>(x => x.Number, true).ToString();
                            DeliveryNotes.Text = delivery_row.Get<Delivery, string>(x => x.Notes, true);
                            Items.DeliveryID = delivery_row.Get<Delivery, Guid>(x => x.ID, true);
                            Items.OrderID = orderid;
                            // The order lookup runs asynchronously, and its callback goes back
                            // through the Dispatcher. Order number and supplier are blanked if no
                            // row comes back.
                            new Client<PurchaseOrder>().Query(Filter<PurchaseOrder>.Where(x => x.ID).IsEqualTo(orderid), null, null, CoreRange.All, (o, e) =>
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    Order = o;
                                    var order_row = o.Rows.FirstOrDefault();
                                    OrderNumber.Text = order_row?.Get<PurchaseOrder, string>(x => x.PONumber, true) ?? "";
                                    Supplier.Text = order_row?.Get<PurchaseOrder, string>(x => x.Supplier.Name, true) ?? "";

                                });
                            });

                            // Evaluated right after the query is started, without waiting for the
                            // order callback.
                            PrintButton.IsEnabled = Items.DeliveryDocketReady();
                        }
                    }
                }
            }
        }
        else if (code.Contains("OrderItem"))
        {
            // "OrderItem" + guid gives [guid]. A bare "OrderItem" gives no parts, so First throws.
            // That error, and a failed Guid.Parse, are both caught below and shown to the user.
            var parts = code.Split(new[] { "OrderItem" }, StringSplitOptions.RemoveEmptyEntries);

            try
            {
                Items.CheckCode(Guid.Parse(parts.First()));
                Items.Refresh(false, true);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            // Runs whether or not the item check succeeded.
            PrintButton.IsEnabled = Items.DeliveryDocketReady();
        }
        else
        {
            MessageBox.Show("Bad Code: " + code);
        }
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        // The report model holds the scanned delivery, its purchase order, and that order's items,
        // linked through PurchaseOrder.ID.
        var dm = new DeliveryDataModel(Filter<Delivery>.Where(x => x.ID).IsEqualTo(_deliveryid));
        dm.AddTable<PurchaseOrder>(Filter<PurchaseOrder>.Where(x => x.ID).IsEqualTo(_orderid), null, null);
        dm.AddChildTable<PurchaseOrder, PurchaseOrderItem>(x => x.ID, x => x.PurchaseOrder.ID);

        var templatename = "Print Treatment Delivery Docket";
        var templatesection = "Factory Floor - Treatment PO";

        // A template is matched on name, data model name, and section together. If none matches,
        // one is created and saved so the preview always has a template.
        var template = new Client<ReportTemplate>()
            .Load(Filter<ReportTemplate>.Where(x => x.Name).IsEqualTo(templatename)
                .And(x => x.DataModel).IsEqualTo(dm.Name)
                .And(x => x.Section).IsEqualTo(templatesection)).FirstOrDefault();
        if (template == null)
        {
            template = new ReportTemplate
            {
                DataModel = dm.Name,
                Section = templatesection,
                Name = templatename
            };
            new Client<ReportTemplate>().Save(template, "Auto Created Report Template");
        }

        var delivery_row = Deliveries.Rows.FirstOrDefault(r => r.Get<Delivery, Guid>(c => c.ID, true).Equals(_deliveryid));
        // This check comes after the template lookup, so a missing template may already have been
        // saved before the method returns here.
        if (delivery_row == null)
        {
            Progress.Close();
            MessageBox.Show("Cannot Find Delivery!");
            return;
        }

        // Whether the user may design reports decides both of the flags passed to the preview.
        ReportUtils.PreviewReport(template, dm, !Security.IsAllowed<CanDesignReports>(), Security.IsAllowed<CanDesignReports>());
        // The notification is sent after the preview call, with the delivery number read from the
        // cached Deliveries table.
        SendDeliveryNotification(delivery_row.Get<Delivery, int>(x => x.Number, true));
    }
    /// <summary>
    /// Builds one notification for each employee role row whose role code is "DELIVERIES", with the
    /// current employee as sender. With no such rows, an empty list is saved.
    /// </summary>
    private void SendDeliveryNotification(int DeliveryNumber)
    {
        var notifications = new List<Notification>();
        foreach (var item in new Client<EmployeeRole>().Query(Filter<EmployeeRole>.Where(x => x.Role.Code).IsEqualTo("DELIVERIES")).Rows)
        {
            var notification = new Notification()
            {
                Title = $"Treatment Delivery #{DeliveryNumber} has been raised",
                Description = $"The above Delivery has been created, and is ready to be shipped to the relevant supplier."
            };
            notification.Sender.ID = App.EmployeeID;
            notification.Employee.ID = item.Get<EmployeeRole, Guid>(x => x.Employee.ID);
            notifications.Add(notification);
        }
        new Client<Notification>().Save(notifications, "Sent Notification");
    }
}
