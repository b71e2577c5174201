/*
 * Drives a shipping screen where handheld barcode scans pick a shipment and then add or remove
 * delivery items on it. On Setup the scanners are opened and their events are wired to
 * Instance_DataReceived, which moves each scan onto the UI thread and into CheckCode. CheckCode
 * first tries the code as a shipment barcode. Failing that, and if a shipment is selected, it
 * tries it as an item barcode, looking in ItemCache and then asking the server. LoadShipment and
 * Items_AfterRefresh share the job of disabling the shipment list and showing a wait cursor while
 * the item grid reloads.
 */
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Motorola.Snapi.Constants.Enums;
using Motorola.Snapi.EventArguments;
using System;
using System.Collections.Generic;
using System.ComponentModel;
#nullable disable
using System.Linq;
using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for DispatchPanel.xaml
    /// </summary>
    public partial class DispatchPanel : IPanel<Shipment>
    {
        /// <summary>
        /// Gives each scan outcome its own beeper pattern. Every CodeStatus value has an entry, so
        /// the lookup in Beep cannot miss.
        /// </summary>
        private readonly Dictionary<CodeStatus, BeepPattern> BeepList = new()
        {
            {CodeStatus.Initialized, BeepPattern.FastWarble},
            {CodeStatus.Opened, BeepPattern.ThreeShortHigh},
            {CodeStatus.Closed, BeepPattern.ThreeShortLow},
            {CodeStatus.Added, BeepPattern.LowHigh},
            {CodeStatus.Removed, BeepPattern.HighLow},
            {CodeStatus.NotFound, BeepPattern.FourLongLow},
            {CodeStatus.Error, BeepPattern.FourShortLow}
        };

        DateTime Last = DateTime.MinValue;

        private bool _updatingItems = false;

        private bool? Item;
        private CoreTable ItemCache;
        private bool? Product;
        private CoreTable ProductCache;
        private bool? Requi;
        private bool? Shipment;

        /// <summary>
        /// Filled by SetupScanner. Scans from devices not in this list are ignored, and the LED and
        /// beeper calls reach only these devices.
        /// </summary>
        public List<Motorola.Snapi.IMotorolaBarcodeScanner> Scanners = new();

        public DispatchPanel()
        {
            InitializeComponent();
            Shipments.OnSelectItem += Shipments_OnSelectItem;
            Items.AfterRefresh += Items_AfterRefresh;

        }


        public bool IsReady { get; set; }

        /// <summary>
        /// Returns the selected rows of both grids, keyed by the entity name of Shipment and of
        /// DeliveryItem.
        /// </summary>
        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>()
            {
                {CoreUtils.EntityName<Shipment>(), Shipments.SelectedRows},
                {CoreUtils.EntityName<DeliveryItem>(), Items.SelectedRows}
            };
        }

        /// <summary>
        /// SetupScanner runs first so that scans can arrive once the grids are loaded. The item
        /// grid is reset to an empty shipment ID, so it shows no items until a shipment is chosen.
        /// </summary>
        public void Setup()
        {
            SetupScanner();

            UpdateLayout();

            Shipments.Refresh(true, false);
            Shipments.SelectedRows = Array.Empty<CoreRow>();

            Items.CurrentShipmentID = Guid.Empty;
            Items.CurrentShipment = null;
            Items.Refresh(true, false);

            RefreshCache();
        }

        /// <summary>
        /// Turns off each scanner's green LED before the event is detached and the manager is
        /// closed, so no scan arrives after shutdown starts.
        /// </summary>
        public void Shutdown(CancelEventArgs cancel)
        {
            foreach (var s in Scanners)
            {
                s.Actions.ToggleLed(LedMode.GreenOff);
            }

            Motorola.Snapi.BarcodeScannerManager.Instance.DataReceived -= Instance_DataReceived;
            Motorola.Snapi.BarcodeScannerManager.Instance.Close();
        }



        public event DataModelUpdateEvent OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
            // The settings are saved only when the editor returns true. Cancelling the edit leaves
            // the stored configuration as it was.
            host.CreateSetupAction(new PanelAction("Shipment Module Settings", (System.Drawing.Bitmap?)null, action =>
            {
                var settings = new GlobalConfiguration<ShipmentSettings>().Load(true);
                if (new DynamicItemsListGrid<ShipmentSettings>().EditItems(new[] { settings }))
                {
                    new GlobalConfiguration<ShipmentSettings>().Save(settings);
                }
            }));
        }

        public void Refresh()
        {
            Shipments.Refresh(false, true);
        }

        public string SectionName => "Shipping";

        /// <summary>
        /// Builds the data model from the IDs of the shipments in the given selection, filtered
        /// with an InList test on Shipment.ID.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            var ids = Shipments.ExtractValues(x => x.ID, selection).ToArray();
            return new ShipmentDataModel(Filter<Shipment>.Where(x => x.ID).InList(ids));
        }
        public void Heartbeat(TimeSpan time)
        {
        }

        /// <summary>
        /// Loads two tables in one multi-query. The first holds products with only ID, Code and
        /// Name. The second holds undelivered items (DeliveredDate equal to DateTime.MinValue) that
        /// have a valid manufacturing packet link, using the item grid's columns. Both caches are
        /// assigned together through the Dispatcher. Until the callback runs, ItemCache may be null
        /// or stale.
        /// </summary>
        private void RefreshCache()
        {
            ClientFactory.MultiQuery(
                new QueryDef<Product>(
                    (Filter<Product>?)null,
                    Columns.None<Product>()
                    .Add(x => x.ID, x => x.Code, x => x.Name)),
                new QueryDef<DeliveryItem>(
                    CoreUtils.LinkValid<DeliveryItem, ManufacturingPacketLink>(
                        Filter<DeliveryItem>.Where(x => x.DeliveredDate).IsEqualTo(DateTime.MinValue).
                        And(x => x.ManufacturingPacket)
                        ), Items.DataColumns()
            )
            ,
            results => { Dispatcher.Invoke(() => { ProductCache = results[0]; ItemCache = results[1]; }); }
            );
        }

        /// <summary>
        /// Opened also turns each scanner's LED green and Closed turns it red. Every status then
        /// sounds its mapped pattern on every scanner.
        /// </summary>
        private void Beep(CodeStatus status)
        {
            foreach (var s in Scanners)
            {
                if (status == CodeStatus.Opened)
                {
                    s.Actions.ToggleLed(LedMode.GreenOn);
                }
                else if (status == CodeStatus.Closed)
                {
                    s.Actions.ToggleLed(LedMode.RedOn);
                }
                s.Actions.SoundBeeper(BeepList[status]);
            }
        }

        /// <summary>
        /// Signals a pending state on every scanner: a yellow LED and one short high beep.
        /// </summary>
        private void WaitBeep()
        {
            foreach (var s in Scanners)
            {
                s.Actions.ToggleLed(LedMode.YellowOn);
                s.Actions.SoundBeeper(BeepPattern.OneShortHigh);
            }
        }

        /// <summary>
        /// Connects the barcode scanners: their scans arrive in Instance_DataReceived, indexed by
        /// scanner in Scanners.
        /// </summary>
        private void SetupScanner()
        {
            try
            {
                Motorola.Snapi.BarcodeScannerManager.Instance.Open();
                Motorola.Snapi.BarcodeScannerManager.Instance.DataReceived += Instance_DataReceived;
                Scanners.AddRange(Motorola.Snapi.BarcodeScannerManager.Instance.GetDevices());
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error Setting up Scanner!\n\n{ex.Message}");
            }
        }

        /// <summary>
        /// The scanner event can come from another thread, so CheckCode is invoked on the UI
        /// Dispatcher. Scans whose ScannerId is not among Scanners are dropped.
        /// </summary>
        private void Instance_DataReceived(object sender, BarcodeScanEventArgs e)
        {
            if (Scanners.FirstOrDefault(x => x.Info.ScannerId == e.ScannerId) is not null)
            {
                Dispatcher.Invoke(() => { CheckCode(e.Data); });
            }
        }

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
        /// A shipment barcode always wins and selects that shipment. Otherwise the code is an item
        /// scan, which toggles membership: an item already in the grid is removed, and a new one is
        /// added after the rack check. For example, with ItemCount 5, rescanning a listed barcode
        /// deletes its row, writes 4 and saves "Item removed from Rack ...". Any unmatched code, or
        /// a scan with no shipment selected, ends in an Error beep.
        /// </summary>
        private void CheckCode(string code)
        {
            using (new WaitCursor())
            {
                Product = null;
                Item = null;
                Shipment = null;
                Requi = null;
                var shipment = CheckShipment(code);
                if (shipment is not null)
                {
                    Shipments.ScrollIntoView(shipment);
                    Shipments.SelectedRows = new[] { shipment };
                    Beep(CodeStatus.Opened);
                    LoadShipment();
                    return;
                }
                else if (Shipments.SelectedRows.Any())
                {
                    // The local cache is tried first. The server query runs only when the cache
                    // has no match or has not loaded yet.
                    var item = CheckItem(code);
                    if (item is null)
                    {
                        item = CheckServer(code);
                    }

                    if (item is not null)
                    {
                        // The count starts from the shipment row's stored ItemCount and is changed
                        // by exactly one in either branch.
                        var count = Shipments.SelectedRows.First().Get((Shipment x) => x.ItemCount);
                        // Check if the item already exists in the list
                        var itemrow = Items.Data.Rows.Where(r => r.Get((DeliveryItem c) => c.Barcode) == item.Barcode).FirstOrDefault();
                        if (itemrow is not null)
                        {
                            // Clearing the shipment ID makes item.Shipment.IsValid() false below,
                            // which selects the "removed from" wording in the save message.
                            item.ShipmentCode = "";
                            item.Shipment.ID = Guid.Empty;
                            item.Delivery.ID = Guid.Empty;
                            Items.DeleteRow(itemrow);
                            count--;
                        }
                        else
                        {
                            // If the rack check is declined, nothing has been changed yet, so the
                            // method only sounds the Error beep.
                            if (!RackDeliveryCheck.ConfirmAddToRack(new[] { item }, Items.CurrentShipment))
                            {
                                Beep(CodeStatus.Error);
                                return;
                            }
                            item.Shipment.ID = Items.CurrentShipmentID;
                            item.ShipmentCode = Shipments.SelectedRows.First().Get((Shipment x) => x.Code);
                            Items.AddRow(item);
                            count++;
                        }
                        // The flag is raised only for the duration of the shipment row update.
                        _updatingItems = true;
                        Shipments.UpdateRow<Shipment, int>(Shipments.SelectedRows.First(), x => x.ItemCount, count);
                        _updatingItems = false;

                        var rackCode = Shipments.SelectedRows.First().Get((Shipment x) => x.Code);
                        // The save is asynchronous. Its failures are only logged, so the grid and
                        // count already show the change even if the save fails.
                        new Client<DeliveryItem>().Save(item, $"Item {(!item.Shipment.IsValid() ? "removed from" : "added to")} Rack {rackCode}", (Action<DeliveryItem, Exception>)((o, e) =>
                        {
                            if (e is not null)
                            {
                                Logger.Send(LogType.Error, ClientFactory.UserID, $"Rack scan: failed to save DeliveryItem {item.Barcode} ({item.ID}) to rack {rackCode}: {CoreUtils.FormatException(e)}");
                            }
                        }));

                        Beep(itemrow is not null ? CodeStatus.Removed : CodeStatus.Added);
                        return;
                    }
                }
                Beep(CodeStatus.Error);
            }
        }

        private CoreRow CheckShipment(string code)
        {
            // A row with a null barcode simply does not match.
            if (Shipments.Data.Rows.FirstOrDefault(r => string.Equals(r.Get((Shipment c) => c.BarCode), code)) is CoreRow row)
                return row;
            return null;
        }

        /// <summary>
        /// Returns null both when the cache is not loaded and when no cached row has this barcode,
        /// so either case falls through to CheckServer.
        /// </summary>
        private DeliveryItem CheckItem(string code)
        {
            if (ItemCache?.Rows.FirstOrDefault(r => string.Equals(r.Get((DeliveryItem c) => c.Barcode), code)) is not CoreRow row)
                return null;
            return row.ToObject<DeliveryItem>();
        }

        /// <summary>
        /// A row found on the server is also loaded into ItemCache, so a later scan of the same
        /// barcode is served from the cache.
        /// </summary>
        private DeliveryItem CheckServer(string code)
        {
            var row = new Client<DeliveryItem>().Query(Filter<DeliveryItem>.Where(x => x.Barcode).IsEqualTo(code), Items.DataColumns()).Rows.FirstOrDefault();
            if (row is not null)
                ItemCache?.LoadRow(row);
            if (row is null)
                return null;
            return row.ToObject<DeliveryItem>();
        }

        /// <summary>
        /// Each call refreshes the caches and updates the scanners' LEDs (green with a selection,
        /// red without). The item grid reloads only when the shipment ID actually changes. While it
        /// reloads, the shipment list is disabled until Items_AfterRefresh re-enables it.
        /// </summary>
        private void LoadShipment()
        {
            RefreshCache();
            var row = Shipments.SelectedRows.FirstOrDefault();
            foreach (var s in Scanners)
            {
                s.Actions.ToggleLed(row is not null ? LedMode.GreenOn : LedMode.RedOn);
            }
            var id = row is not null ? row.Get((Shipment x) => x.ID) : Guid.Empty;
            // CurrentShipment is updated even when the ID is unchanged, so it reflects the latest
            // row values.
            Items.CurrentShipment = row?.ToObject<Shipment>();
            if (id != Items.CurrentShipmentID)
            {
                Shipments.IsEnabled = false;
                Cursor = System.Windows.Input.Cursors.Wait;
                Items.CurrentShipmentID = id;
                Items.Refresh(false, true);
            }
        }



        private void Items_AfterRefresh(object sender, AfterRefreshEventArgs args)
        {
            Shipments.IsEnabled = true;
            Cursor = null;
        }

        private void Shipments_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            LoadShipment();
        }

        public Type DataType()
        {
            return typeof(Shipment);
        }
    }

}
