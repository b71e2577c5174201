/*
 * Adds factory-floor behaviour to the panel: turning a packet drawing PDF into a stored PNG
 * document, giving reports the checked or all packets, printing treatment barcode reports,
 * recording work time on each heartbeat, and reacting to barcode scans. Scans come from the
 * scanner manager, are moved onto the UI thread and routed by ProcessCode in a fixed order:
 * section or trolley GUIDs, then rack barcodes, then delivery items while the rack panel is open,
 * then packet barcodes. The current section, station, lost time and tracking kanbans are shared
 * state: scans and the selection handlers change them, and Heartbeat reads them to decide what
 * each ManufacturingHistory row records. The IsReady flag makes the selection handlers ignore
 * changes that code makes to the combo boxes itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.Logging;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.Wpf.Reports;
using Microsoft.Xaml.Behaviors.Core;
using Motorola.Snapi;
using Motorola.Snapi.Constants.Enums;
using Motorola.Snapi.EventArguments;
using Syncfusion.XlsIO;
using PRSClasses;
using static ObmeLor.Core.FilterBuilder;
using Path = System.IO.Path;
using Syncfusion.Pdf.Parsing;
using System.Drawing;
using System.Drawing.Imaging;

namespace PrivaTor
{
    public partial class FactoryPanel
    {
        private Tuple<Guid, string> CreateImageDocumentFromPdf(byte[] pdfData, string pdfFilename)
        {
            // Returns null when the PDF cannot be rendered, so callers must handle a missing
            // image. Otherwise it returns the ID and PNG file name of a stored Document, reusing
            // an existing one with the same name and CRC instead of saving a duplicate.
            byte[] imgData;

            try
            {
                var pdf = new PdfLoadedDocument(pdfData);
                // Only the first page (index 0) is rendered, at 256 by 256, so a multi-page
                // drawing is reduced to its first sheet.
                Bitmap img = pdf.ExportAsImage(0, new SizeF(256, 256), true);
                using (MemoryStream ms = new MemoryStream())
                {
                    img.Save(ms, ImageFormat.Png);
                    imgData = ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                // Any failure in loading or rendering is logged and ends the method with null,
                // before any document is queried or saved.
                Logger.Send(LogType.Error, ClientFactory.UserID, $"Unable to convert drawing '{pdfFilename}' to an image: {ex.Message}");
                return null;
            }

            // Only the file name is kept and its extension is swapped, e.g. a path ending in
            // Frame.pdf gives Frame.png.
            var filename = Path.ChangeExtension(Path.GetFileName(pdfFilename), "png");
            var crc = CoreUtils.CalculateCRC(imgData);

            // Both the name and the CRC of the PNG bytes must match, so a changed drawing with the
            // same name gets a new document; only the ID column is fetched.
            var existing = Client.Query<Document>(
                Filter<Document>.Where(x => x.FileName).IsEqualTo(filename).And(x => x.CRC).IsEqualTo(crc),
                Columns.None<Document>().Add(x => x.ID))
                .Rows.FirstOrDefault()?.ToObject<Document>();
            if (existing != null)
                return new Tuple<Guid, string>(existing.ID, filename);

            var doc = new Document
            {
                FileName = filename,
                CRC = crc,
                TimeStamp = DateTime.Now,
                Data = imgData,
            };

            // The returned ID is read from doc after Save.
            Client.Save(doc, "Created from Packet Drawing on Factory Floor screen");
            return new Tuple<Guid, string>(doc.ID, filename);
        }

        public Dictionary<string, object[]> Selected()
        {
            // Only kanbans whose Checked flag is set are included, each mapped to its packet
            // through the Packets dictionary by PacketID; the result is keyed by the
            // ManufacturingPacket entity name.
            var packets = Kanbans.Where(x => x.Checked).Select(x => Packets[x.PacketID]);
            return new Dictionary<string, object[]>
            {
                { CoreUtils.EntityName(typeof(ManufacturingPacket)), packets.ToArray() }
            };
        }

        public string SectionName => "Factory";

        public DataModel DataModel(Selection selection)
        {
            // Selection.None, or no packets loaded yet, leaves this array empty.
            var packets = new ManufacturingPacket[] { };
            if(Packets != null && selection != Selection.None)
            {
                // All takes every loaded packet; any other selection uses the checked kanbans, as
                // Selected does.
                if (selection == Selection.All)
                    packets = Packets.Values.ToArray();
                else
                    packets = Kanbans.Where(x => x.Checked).Select(x => Packets[x.PacketID]).ToArray();
            }
            var packetids = packets.Select(x => x.ID).ToArray();
            // With no packets, CoreUtils.FullGuid becomes the only ID, so the InList filter is
            // never built from an empty list.
            if (packetids.Length == 0)
                packetids = new Guid[]{ CoreUtils.FullGuid };
            return new ManufacturingPacketDataModel(Filter<ManufacturingPacket>.Where(x => x.ID).InList(packetids));
        }

        public event DataModelUpdateEvent OnUpdateDataModel;

        private void PrintDeliveryBarcode(Delivery delivery, PurchaseOrder order)
        {
            var model = new ManufacturingTreatmentDataModel(order, delivery);
            var name = "Print Treatment Delivery Bar Code";
            var section = "Treatment Delivery Bar Code";
            // The template is looked up by name, data model name and section together. When none
            // matches, a blank template with those three values is saved, so the preview always
            // has one to open.
            var reporttemplate = new Client<ReportTemplate>()
                .Load(Filter<ReportTemplate>.Where(x => x.Name).IsEqualTo(name).And(x => x.DataModel).IsEqualTo(model.Name).And(x => x.Section).IsEqualTo(section))
                .FirstOrDefault();
            if (reporttemplate == null)
            {
                reporttemplate = new ReportTemplate { DataModel = model.Name, Section = section, Name = name };
                Client.Save(reporttemplate, "Auto Created Report Template");
            }
            // The CanDesignReports permission is passed twice, once negated, so the two flags are
            // always opposite.
            ReportUtils.PreviewReport(reporttemplate, model,
                !Security.IsAllowed<CanDesignReports>(),
                Security.IsAllowed<CanDesignReports>());
        }

        private void PrintOrderItemBarcodes(Delivery delivery, PurchaseOrder order)
        {
            var model = new ManufacturingTreatmentDataModel(order, delivery);
            var name = "Print Treatment Item Bar Codes";
            var section = "Treatment Item Bar Code";
            // Same lookup-or-create as the delivery barcode, with its own name and section, so the
            // two reports keep separate templates.
            var reporttemplate = new Client<ReportTemplate>()
                .Load(Filter<ReportTemplate>.Where(x => x.Name).IsEqualTo(name).And(x => x.DataModel).IsEqualTo(model.Name).And(x => x.Section).IsEqualTo(section))
                .FirstOrDefault();
            if (reporttemplate == null)
            {
                reporttemplate = new ReportTemplate { DataModel = model.Name, Section = section, Name = name };
                new Client<ReportTemplate>()
                    .Save(reporttemplate, "Auto Created Report Template");
            }
            ReportUtils.PreviewReport(reporttemplate, model,
                !Security.IsAllowed<CanDesignReports>(),
                Security.IsAllowed<CanDesignReports>());
        }

        private void DoSelectLostTime(PanelAction obj)
        {
            var chooser = new FactoryLostTimeChooser();
            // Only a confirmed dialog changes LostTime; cancelling keeps any lost time that is
            // already active.
            if (chooser.ShowDialog() == true)
            {
                LostTime = chooser.SelectedLostTime;
                // Showing the description and banner marks that Heartbeat now books time against
                // this lost time rather than against packets.
                LostTimeDescription.Content = LostTime.Description;
                LostTimeActive.Visibility = Visibility.Visible;
            }
        }

        private void CancelLostTime_Click(object sender, RoutedEventArgs e)
        {
            // Clearing LostTime sends later heartbeats back to logging packet work.
            LostTime = null;
            LostTimeActive.Visibility = Visibility.Collapsed;
        }

        private void TogglePackPanel(PanelAction pa)
        {
            // Clicking again while the pack panel is open closes it; from any other side panel it
            // switches to pack.
            SidePanel = SidePanel == FactorySidePanel.Pack ? FactorySidePanel.None : FactorySidePanel.Pack;
        }

        public void Heartbeat(TimeSpan time)
        {
            // Nothing is recorded without the CanTrackManufacturingHistory permission or before a
            // section is chosen, because every row needs the section.
            if (!Security.IsAllowed<CanTrackManufacturingHistory>())
                return;
            if (CurrentSection == null)
                return;

            // While lost time is active, the whole window is booked as one row against the lost
            // time with an empty packet ID, and packet tracking is skipped.
            if(LostTime != null)
            {
                var history = new ManufacturingHistory
                {
                    Date = DateTime.Today,
                    Employee = { ID = App.EmployeeID },
                    Packet = { ID = Guid.Empty }
                };
                history.LostTime.CopyFrom(LostTime);
                history.Section.CopyFrom(CurrentSection);
                history.Station = CurrentStation;
                history.Activity.CopyFrom(LostTime.Activity);
                // The lost-time row puts the full heartbeat time into WorkDuration.
                history.WorkDuration = new TimeSpan(time.Ticks);
                history.QACompleted = 0;
                history.WorkCompleted = 0;
                history.Window = time;
                CoreUtils.LogIfFail(Client.SaveAsync(history, ""));
                return;
            }

            // Keyed by packet ID, so a packet reached through more than one kanban is counted
            // once; stages with Station 0 are left out.
            var packetstages = new Dictionary<Guid, Tuple<ManufacturingPacket, ManufacturingPacketStage>>();

            foreach (var kanban in TrackingKanbans)
            {
                var packet = KanbanToPacket(kanban);
                if (packet != null)
                {
                    var stage = GetPacketStage(kanban.PacketID);
                    if (stage != null && stage.Station != 0)
                        packetstages[packet.ID] = new Tuple<ManufacturingPacket, ManufacturingPacketStage>(packet, stage);
                }
            }

            // With nothing tracked, one entry with an empty ID and a null packet and stage is
            // added. The time is still recorded, as No Packet, and the division below never
            // divides by zero.
            if(packetstages.Count == 0)
                packetstages.Add(Guid.Empty, new Tuple<ManufacturingPacket, ManufacturingPacketStage>(null, null));
            
            var histories = new List<ManufacturingHistory>();
            // The window is split evenly by ticks and any remainder is dropped, e.g. 90 seconds
            // over three packets gives 30 seconds each.
            var workload = time.Ticks/packetstages.Count;
            foreach(var (packetid, (packet, stage)) in packetstages)
            {
                var history = new ManufacturingHistory
                {
                    Date = DateTime.Today,
                    Employee = { ID = App.EmployeeID },
                    Packet = { ID = packetid },
                    Description = packet?.Serial ?? "No Packet",
                    Section = { ID = CurrentSection.ID },
                    Activity = { ID = CurrentSection.Activity.ID },
                    Station = CurrentStation,
                };
                // A missing or not yet started stage books its share as QADuration; a started
                // stage books it as WorkDuration.
                if(stage == null || stage.Started == DateTime.MinValue)
                    history.QADuration = new TimeSpan(workload);
                else
                    history.WorkDuration = new TimeSpan(workload);
                history.QACompleted = (stage == null || stage.Started == DateTime.MinValue) ? 0 : 0;
                // WorkCompleted is 1 only when the stage has a Completed time set.
                history.WorkCompleted = (stage == null || stage.Completed == DateTime.MinValue) ? 0 : 1;
                history.Window = time;
                histories.Add(history);
            }

            // All rows are saved in one asynchronous call, and a failure is only logged.
            CoreUtils.LogIfFail(Client.SaveAsync(histories, ""));
        }

        #region Scanning Sections

        /*
            * Barcode Scanning for the factory floor
            *
            * 1.   Scan Sections
            * An entity link scanned while not process a rack is assumed to be a section, and changes the section to that one
            *
            * 2.   Scan Trolley
            * The trolley control group can be scanned to set the trolley on the current packets
            *
            * 3.   Scan Racks
            * To process a packet to a rack, scan the packet, and then scan the rack
            */

        /// <summary>
        /// Connects the barcode scanners: their scans arrive in Instance_DataReceived, indexed by
        /// scanner in _scanners.
        /// </summary>
        private void SetupScanner()
        {
            try
            {
                BarcodeScannerManager.Instance.Open();
                BarcodeScannerManager.Instance.DataReceived += Instance_DataReceived;
                // The data handler finds a scanner in _scanners by ScannerId, so the order
                // GetDevices returns is what maps an event to its scanner.
                _scanners.AddRange(BarcodeScannerManager.Instance.GetDevices());
            }
            catch (Exception ex)
            {
                // After showing the error, the panel carries on without scanners.
                MessageBox.Show($"Error Setting up Scanner!\n\n{ex.Message}");
            }
        }

        /// <summary>
        /// Send a command to stop the scanner light from staying on after the
        /// panel has been removed
        /// </summary>
        private void ShutdownScanner()
        {
            try
            {
                // The LED is turned off on each known scanner before the event is unhooked and the
                // manager closed, so no further scans reach this panel.
                foreach (var scanner in _scanners)
                    scanner.Actions.ToggleLed(LedMode.GreenOff);
                BarcodeScannerManager.Instance.DataReceived -= Instance_DataReceived;
                BarcodeScannerManager.Instance.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error Shutting down Scanner!\n\n{ex.Message}");
            }
        }

        private void Instance_DataReceived(object sender, BarcodeScanEventArgs e)
        {
            // Dispatcher.Invoke runs ProcessCode on the panel's dispatcher thread, where WPF
            // controls may be touched, and the scanner event waits until it returns.
            Dispatcher.Invoke(() =>
            {
                // ScannerId is used directly as an index into _scanners, so it must match the
                // order in which SetupScanner added the devices.
                ProcessCode(_scanners[(int)e.ScannerId], e.Data);
            });
        }

        /// <summary>
        /// Figure out whether the barcode scanned is a section, trolley, rack etc, and handle it 
        /// appropriately.
        /// </summary>
        /// <param name="code"></param>
        private void ProcessCode(IMotorolaBarcodeScanner scanner, string code)
        {
            // Every outcome ends with a beeper pattern, and any exception ends in the error beep,
            // so the operator hears the result without a dialog.
            try
            {
                /*
                 * Check if a section has been scanned
                 */
                if (Guid.TryParse(code, out Guid id))
                {
                    // A GUID code is only ever treated as a section or a trolley; if it is
                    // neither, it gets the error beep and never reaches the rack or packet checks.
                    var section = Sections.FirstOrDefault(x => x.ID == id);
                    if (section != null)
                    {
                        // IsReady is cleared while SelectedIndex is set, so
                        // Section_SelectionChanged returns early; the refresh is then run here
                        // directly under a progress window.
                        IsReady = false;
                        CurrentSection = section;
                        Section.SelectedIndex = Array.IndexOf(Sections, CurrentSection); 
                        IsReady = true;
                        Progress.Show("Changing Sections");
                        DoRefresh(true);
                        Progress.Close();
                        scanner?.Actions.SoundBeeper(BeepPattern.FastHighLowHighLow);
                        return;
                    }

                    /*
                     * Check if a Trolley has been scanned
                     */
                    var trolley = Trolleys.FirstOrDefault(x => x.ID == id);
                    if (trolley != null)
                    {
                        // The trolley code is set on every tracked kanban's packet and all changes
                        // are saved together; packets that have a stage are reloaded into their
                        // kanbans so the display shows the new trolley.
                        var changes = new List<ManufacturingPacket>();
                        foreach (var kanban in TrackingKanbans)
                        {
                            var packet = KanbanToPacket(kanban);
                            if (packet == null)
                                continue;
                            packet.Trolleys = trolley.Code;
                            changes.Add(packet);
                            var stage = GetPacketStage(packet.ID);
                            if(stage != null)
                            {
                                LoadModel(kanban, packet, stage, true, TrackingKanbans.Contains(kanban));               
                                UpdateSelectedKanban(false, false); // Used instead of UpdatedSelectedPacket, so that there is no selection change required
                            }
                        }
                        CoreUtils.LogIfFail(Client.SaveAsync(changes, $"Set Trolley to {trolley.Code}")); 
                        scanner?.Actions.SoundBeeper(BeepPattern.LowHigh);
                        return;
                    }

                    scanner?.Actions.SoundBeeper(BeepPattern.FourShortLow);
                    return;
                }

                /*
                 * Check if a rack has been scanned
                 */
                var shipment = Shipments.FirstOrDefault(x => x.BarCode == code);
                if (shipment != null)
                {
                    // A rack barcode toggles: scanning the open rack again closes it, and any
                    // other rack barcode opens that rack.
                    if (code == rackbarcode) 
                    {
                        CloseRack();
                        scanner?.Actions.SoundBeeper(BeepPattern.ThreeShortLow);
                    }
                    else
                    {
                        SelectRack(shipment);
                        scanner?.Actions.SoundBeeper(BeepPattern.ThreeShortHigh);
                    }
                    return;
                }

                /*
                 * If rack is showing, then we can add delivery items to it
                 */
                if (RackPanel.Visibility == Visibility.Visible)
                {
                    // While the rack panel is visible, any code that is not a GUID or a rack is
                    // looked up as a delivery item; an unknown code is ignored without a beep.
                    var delivery = Client.Query<DeliveryItem>(Filter<DeliveryItem>.Where(x => x.Barcode).IsEqualTo(code), _deliveryItemColumns).ToObjects<DeliveryItem>().FirstOrDefault();
                    if (delivery != null)
                    {
                        // Scanning an item already in the rack removes it: its shipment link is
                        // cleared to Guid.Empty and saved.
                        var contents = rackcontents.FirstOrDefault(x => x.ID == delivery.ID);
                        if (contents != null)
                        {
                            rackcontents.Remove(contents);
                            contents.Shipment.ID = Guid.Empty;
                            CoreUtils.LogIfFail(Client.SaveAsync(contents, "Item Removed From Rack"));
                            scanner?.Actions.SoundBeeper(BeepPattern.HighLow);
                        }
                        else
                        {
                            // A new item is added only if the rack check confirms it; a refusal
                            // gives the error beep and leaves the rack unchanged.
                            if (!RackDeliveryCheck.ConfirmAddToRack(new[] { delivery }, rack))
                            {
                                scanner?.Actions.SoundBeeper(BeepPattern.FourShortLow);
                                return;
                            }
                            
                            delivery.Shipment.ID = rackid;
                            rackcontents.Add(delivery);
                            CoreUtils.LogIfFail(Client.SaveAsync(delivery, $"Item Added to {RackName.Content}"));
                            // Packets are reloaded only when the item's packet has a kanban on
                            // screen.
                            if (Kanbans.Any(x => x.PacketID == delivery.ManufacturingPacket.ID))
                                ReloadPackets(true);
                            scanner?.Actions.SoundBeeper(BeepPattern.LowHigh);
                        }
                        // Clearing ItemsSource before assigning the same list again makes the
                        // control rebuild its rows from the changed list.
                        RackContents.ItemsSource = null;
                        RackContents.ItemsSource = rackcontents;
                        RackCount.Content = rackcontents.Count().ToString();
                        return;
                    }
                    return;
                }

                /*
                 * Check if a manufacturing packet barcode has been scanned
                 */
                var packetid = Client.Query<DeliveryItem>(
                        Filter<DeliveryItem>.Where(x => x.Barcode).IsEqualTo(code),
                        Columns.None<DeliveryItem>().Add(x => x.ManufacturingPacket.ID))
                    .Rows.FirstOrDefault()?.Get<DeliveryItem, Guid>(x => x.ManufacturingPacket.ID, true);

                // No delivery item with this barcode, or no packet ID on it, gives the error beep.
                if (packetid == null)
                {
                    scanner?.Actions.SoundBeeper(BeepPattern.FourShortLow);
                    return;
                }
                var currentkanban = Kanbans.FirstOrDefault(x => x.PacketID == packetid.Value);
                if (currentkanban == null)
                {
                    /*
                     * The packet is not being tracked, so no point trying to
                     * find it's details, etc
                     */
                    scanner?.Actions.SoundBeeper(BeepPattern.FourShortLow);
                    return;
                }

                // A tracked packet with no stage here gets a different error beep (FourShortHigh)
                // from an unknown code.
                var packetstage = GetPacketStage(packetid.Value);
                if (packetstage == null)
                {
                    // The packet is not in this stage, so there's nothing to do
                    scanner?.Actions.SoundBeeper(BeepPattern.FourShortHigh);
                    return;
                }

                // A packet whose stage is already at a station is not added again; it is only
                // selected below.
                if (packetstage.Station == 0) // If the packet is in the CurrentWorkload, then we should add it (so the user can take it off, this way we won't do it override any alternate staff member)
                    AddPacketToCurrentWorkload(new[] { packetstage });
                // The selection is updated only when the scanned packet is not already the current
                // kanban.
                if (currentkanban != CurrentKanban)
                {
                    CurrentKanban = currentkanban;
                    UpdateSelectedKanban(false, false);
                }
                scanner?.Actions.SoundBeeper(BeepPattern.LowHigh); // Otherwise we successfully added it
            }

            catch (Exception ex)
            {
                scanner?.Actions.SoundBeeper(BeepPattern.FourShortLow);
            }
        }
        
        /// <summary>
        /// Used when changing the section, update the Stations box as well to reflect
        /// the change
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Section_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // IsReady false means the change came from code, e.g. a scanned section, so the
            // station list is left alone.
            if (IsReady == false)
                return;
            CurrentSection = Sections[Section.SelectedIndex];
            // The station list is rebuilt with IsReady cleared, so Station_SelectionChanged
            // ignores the changes made along the way; stations are numbered from 1 up to the
            // section's Stations count.
            IsReady = false;
            Station.Items.Clear();
            for (var i = 1; i <= CurrentSection.Stations; i++)
                Station.Items.Add(StationLabel(CurrentSection, i));
            IsReady = true;
            // Setting index 0 after the rebuild, with IsReady restored, raises
            // Station_SelectionChanged and so selects station 1 of the new section.
            Station.SelectedIndex = 0;
        }

        private void Station_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsReady == false || CurrentSection == null)
                return; 
            // Combo indexes start at 0 and stations at 1, so the third item selects station 3.
            SelectSectionAndStation(CurrentSection.ID, Station.SelectedIndex + 1);
        }

        /// <summary>
        /// Programatically handles the selection of a new section/station
        /// </summary>
        /// <param name="section"></param>
        /// <param name="station"></param>
        private void SelectSectionAndStation(Guid section, int station)
        {
            // The current kanban is cleared before the refresh, so no packet stays selected across
            // the change.
            CurrentKanban = null;
            CurrentStation = station;
            _settings.Section = section;
            // Settings hold the station as a zero-based index, matching the Station combo box,
            // e.g. station 3 is saved as 2.
            _settings.Station = CurrentStation - 1;
            // The choice is written to local configuration before the refresh.
            new LocalConfiguration<Selnoto.Classes.FactoryFloorLocalSettings>().Save(_settings);
            DoRefresh(true);
        }
        #endregion
    }
}
