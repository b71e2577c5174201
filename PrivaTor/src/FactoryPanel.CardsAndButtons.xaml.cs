/*
 * Handles the factory floor's document tabs, card selection and the action buttons. A card click
 * sets CurrentKanban and the TrackingKanbans set through CardSelected and UpdateSelectedKanban,
 * and the other handlers then act on that shared state. The document tab shows a PDF or form for
 * the current card, and it is built only the first time the tab is opened. Complete checks the QA
 * form of every tracked packet before it saves anything. It then marks each stage done, moves the
 * packet to its next stage, saves, and can print barcodes. Update sets progress on tracked stages,
 * and Barcodes stamps packets and previews a delivery-item report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.TextFormatting;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using ObmeLor.WPF;
using ObmeLor.Wpf.Reports;
using Xceed.Wpf.Toolkit.Core.Utilities;


namespace PrivaTor
{
    /// <summary>
    /// Displays the Factory Floor display, and realtime ProductionPacket updates
    /// </summary>

    public partial class FactoryPanel : UserControl, IPanel<ManufacturingPacket>
    {
        /// <summary>
        /// Fills a tab only once, because a tab that already has content is skipped, and only while
        /// a card is current. Tabs tagged with the DigitalForm type go to LoadFormTab.
        /// EntityLink&lt;Document&gt; tags get an editor that uses the saved colour, font size and
        /// watermark, and can save only if the user holds that permission. ProductDocument tags get
        /// a read-only editor. Any other tag leaves the content null, so the next selection tries
        /// again.
        /// </summary>
        private void PdfViewerTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PdfViewerTab.SelectedTab is not DynamicTabItem tabItem) return;
            if (tabItem.Content is not null) return;
            if (CurrentKanban == null) return;

            var Packet = KanbanToPacket(CurrentKanban);

            if (tabItem.Tag is Type tagType && tagType == typeof(DigitalForm))
            {
                LoadFormTab(tabItem, Packet);
                return;
            }

            switch (tabItem.Tag)
            {
                case EntityLink<Document> pDFDocument:

                    // If no setout document has this ID, link is null and the editor is given a
                    // null Document.
                    var link = _setoutDocuments.FirstOrDefault(x => x.Document.ID == pDFDocument.ID);

                    var editor = new PDFEditorControl();
                    editor.LineColor = _settings.LineColor;
                    editor.TextSize = _settings.FontSize;
                    editor.SaveAllowed = Security.IsAllowed<CanSaveFactoryFloorDrawings>();
                    editor.Watermark = Packet.WaterMark;
                    editor.Document = link;
                    // Colour and size changes made in this editor flow back through
                    // PDFEditorSettingsChanged, so editors built later start with the same values.
                    editor.PDFSettingsChanged += PDFEditorSettingsChanged;
                    tabItem.Content = editor;
                    break;

                case ProductDocument productDocument:

                    var editor2 = new PDFEditorControl();
                    editor2.SaveAllowed = false;
                    editor2.EditAllowed = false;
                    editor2.Document = productDocument;
                    tabItem.Content = editor2;
                    break;
            }
        }

        /// <summary>
        /// Opens the selected document in its own window with a fresh editor that copies the save
        /// and edit flags. Nothing happens when the selected tab does not hold a PDFEditorControl.
        /// </summary>
        private void TearOffButton_Click(object sender, RoutedEventArgs e)
        {
            var editor = (PdfViewerTab.SelectedTab?.Content) as PDFEditorControl;
            if (editor != null)
            {
                var doc = editor.Document;
                var win = new ThemableWindow();
                var newEditor = new PDFEditorControl();
                newEditor.SaveAllowed = editor.SaveAllowed;
                newEditor.EditAllowed = editor.EditAllowed;
                newEditor.Document = doc;
                win.Content = newEditor;
                win.Show();
            }
        }

        /// <summary>
        /// Updates the shared _settings that SelectionChanged reads, then writes them to local
        /// configuration so they persist.
        /// </summary>
        public void PDFEditorSettingsChanged(object sender, string linecolor, int fontsize)
        {
            _settings.LineColor = linecolor;
            _settings.FontSize = fontsize;
            var config = new LocalConfiguration<FactoryFloorLocalSettings>("");
            config.Save(_settings);
        }

        /// <summary>
        /// Ignores a card whose packet has no stage or whose stage Station is neither -1 nor
        /// CurrentStation. A Ctrl-click toggles the card in the tracked set. A plain click makes
        /// the card current and, unless it is already tracked, the only tracked card.
        /// </summary>
        private void CardSelected(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.Tag is not ManufacturingKanban kanbanCard) return;
            var progress = GetPacketStage(kanbanCard.PacketID);
            if (progress == null) return;
            if (progress.Station != -1 && progress.Station != CurrentStation) return;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // After removal the current card moves to the first remaining tracked card, or to
                // null when none remain. With null, UpdateSelectedKanban skips all recolouring and
                // only rebinds the list.
                if (TrackingKanbans.Remove(kanbanCard))
                {
                    kanbanCard.IsTracking = false;
                    kanbanCard.SelectedColor = kanbanCard.ColorKey;
                    if (CurrentKanban == kanbanCard)
                    {
                        CurrentKanban = TrackingKanbans.FirstOrDefault();
                    }
                    UpdateSelectedKanban(addToTracking: false);
                }
                else
                {
                    CurrentKanban = kanbanCard;
                    UpdateSelectedKanban(true, true);
                }
            }
            else
            {
                CurrentKanban = kanbanCard;
                UpdateSelectedKanban(false, false);
            }
        }

        /// <summary>
        /// Clears every checkbox first. If the current packet is not yet tracked, a plain selection
        /// clears the tracked set before the new card is added. The card is added only when its
        /// stage station allows it. Colours are then reset in order: previously selected cards go
        /// back to ColorKey, tracked cards get TRACKING_COLOR, and the current card gets
        /// SELECTED_COLOR last so that it overrides the tracking colour.
        /// </summary>
        private void UpdateSelectedKanban(bool uncheckothers = true, bool addToTracking=false)
        {
            if (CurrentKanban != null)
            {
                var Packet = KanbanToPacket(CurrentKanban);
                var progress = GetPacketStage(CurrentKanban.PacketID);

                foreach (var kanban in Kanbans.Where(x => x.Checked))
                {
                    kanban.Checked = false;
                }

                // The match is by PacketID. A plain click on a card that is already tracked
                // therefore keeps the whole tracked set, so clicking one of three tracked cards
                // leaves all three tracked.
                if (!TrackingKanbans.Any(x => x.PacketID == CurrentKanban.PacketID))
                {
                    if (!addToTracking)
                    {
                        foreach(var kanban in TrackingKanbans)
                        {
                            kanban.IsTracking = false;
                            kanban.SelectedColor = kanban.ColorKey;
                        }
                        TrackingKanbans.Clear();
                    }

                    if (progress != null)
                    {
                        if (progress.Station == -1 || progress.Station == CurrentStation)
                        {
                            TrackingKanbans.Add(CurrentKanban);
                            CurrentKanban.IsTracking = true;
                        }
                    }
                }

                foreach (var kanban in Kanbans.Where(x => x.IsSelected))
                {                
                    kanban.IsSelected = false;
                    kanban.SelectedColor = kanban.ColorKey;
                }
                foreach (var kanban in TrackingKanbans)
                {
                    kanban.SelectedColor = this.TRACKING_COLOR;
                }

                CurrentKanban.IsSelected = true;
                CurrentKanban.SelectedColor = this.SELECTED_COLOR;
            }
            

            // Setting null first makes the control read the new sequence again. Cards sort by
            // assignee, then by most tags, then by due date, then by job name.
            Kanban.ItemsSource = null;
            Kanban.ItemsSource = Kanbans.OrderBy(x => x.Assignee)
                .ThenByDescending(x => x.Tags.Length)
                .ThenBy(x => x.DueDate)
                .ThenBy(x => x.JobName);
            LoadKanban();
        }

        private void CardChecked(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cb) return;
            if (cb.Tag is not ManufacturingKanban card) return;
            // An indeterminate (null) checkbox state is stored as unchecked.
            card.Checked = cb.IsChecked.GetValueOrDefault();
        }
        /// <summary>
        /// Works in two passes. The first pass checks every tracked packet and returns at the first
        /// one that is at another section or fails QA, so nothing is saved unless all of them pass.
        /// The second pass completes the stages and advances the packets.
        /// </summary>
        private void CompleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentSection == null) return;

            var packets = new List<ManufacturingPacket>();
            foreach (var card in TrackingKanbans)
            {
                var packet = KanbanToPacket(card);
                if (packet.Stage.SectionID != CurrentSection.ID)
                {
                    MessageWindow.ShowMessage("You cannot complete a distributed packet that is not yet progressed to your station!", "Error");
                    return;
                }
                var hasPassedQA = true;
                var packetStage = GetPacketStage(packet.ID);
                if (packetStage != null)
                {
                    _ = packetStage.FormData;
                    var formAndLayout = LoadForm(packet);
                    if (formAndLayout != null)
                    {
                        var (form, layout) = formAndLayout.Value;
                        // A stage with no stored form data is validated against an empty
                        // DFLoadStorage.
                        var formdata = DigitalForm.DeserializeFormData(packetStage) ?? new DFLoadStorage();
                        // Reuses the grid that is already open when it belongs to this packet, so
                        // answers the user has entered but not yet saved are the ones validated.
                        // Otherwise a grid is built from the stored form data.
                        var formGrid = (CurrentKanban != null && CurrentKanban.PacketID == packet.ID ? FormGrid : null) ?? GetFormGrid(form, layout, formdata);
                        // Any failed validation blocks completion; the individual messages are not
                        // shown.
                        if (!formGrid.Validate(out var messages))
                        {
                            hasPassedQA = false;
                        }
                    }

                }
                if (!hasPassedQA)
                {
                    MessageWindow.ShowMessage("You must complete the required QA checks before completing these items!", "Incomplete QA");
                    return;
                }
                packets.Add(packet);
            }


            Progress.Show("Scanning Packets");

            var updatedStages = new List<ManufacturingPacketStage>();

            for (int index = 0; index < packets.Count; index++)
            {
                var packet = packets[index];
                // A packet with no entry in Stages gets an empty list, so stage is null and
                // sequence stays 0.
                var packetStages = Stages.GetValueOrDefault(packet.ID) ?? [];

                long sequence = 0;

                var stage = packetStages.FirstOrDefault(x => x.ID == packet.Stage.ID);
                if (stage is not null)
                {   //If we are able to progress packet, mark packet as complete

                    stage.Completed = DateTime.Now;
                    // A stage with no form takes the section's form. If that ID is also empty, the
                    // form completion time and user are not stamped.
                    if (stage.Form.ID == Guid.Empty)
                    {
                        stage.Form.ID = CurrentSection.DigitalForm.ID;
                    }
                    if (stage.Form.ID != Guid.Empty)
                    {
                        stage.FormCompleted = DateTime.Now;
                        stage.FormCompletedBy.ID = ClientFactory.UserGuid;
                    }
                    
                    stage.PercentageComplete = 100;
                    if (!updatedStages.Contains(stage))
                    {
                        updatedStages.Add(stage);
                    }

                    sequence = stage.Sequence;
                }

                if (packet.Stage.SectionID == CurrentSection.ID)
                {   //For a non-distributed packet, reset next stage
                    // Takes the first stage, in stored order, whose Sequence is above the
                    // completed one. For example, completing sequence 2 of stages 1–4 stored in
                    // order selects 3. Completing the last stage leaves stage null.
                    stage = packetStages.Where(x => x.Sequence > sequence).FirstOrDefault();

                    //For a non-distributed packet (ie parts arrive by conveyor belt), reset stage and clear timestamps. This ensures that
                    //they will get scrolled in again if the subsystem touches them again.

                    if (!packet.Distributed && stage != null)
                    {
                        stage.QualityStatus = QualityStatus.Ok;
                        stage.QualityNotes = "";
                        stage.Station = 0;
                        stage.Started = DateTime.MinValue;
                        stage.Completed = DateTime.MinValue;
                        stage.PercentageComplete = 0.0f; //reset percentage
                        if (!updatedStages.Contains(stage))
                        {
                            updatedStages.Add(stage);
                        }
                    }
                }
                // The packet points at the next stage, or at CoreUtils.FullGuid when none is left.
                // A FullGuid stage stamps Completed with the current time unless it is already
                // set; any other stage clears Completed. Issued keeps its existing value, is
                // stamped now when empty, or is cleared when the stage is not valid.
                packet.Stage.ID = (stage == null) ? CoreUtils.FullGuid : stage.ID;
                packet.Issued = !packet.Stage.IsValid() ? DateTime.MinValue : CoreUtils.IsEmpty(packet.Issued) ? DateTime.Now : packet.Issued;
                packet.Completed = packet.Stage.ID.Equals(CoreUtils.FullGuid) ? CoreUtils.IsEmpty(packet.Completed) ? DateTime.Now : packet.Completed : DateTime.MinValue;
            }

            Progress.SetMessage("Progressing Items");

            // Stages are saved before the packets that point at them.
            Client.Save(updatedStages, "ManufacturingPacket Progressed from Factory Floor");
            Client.Save(packets, "ManufacturingPacket Progressed From Factory Floor");

            // Selects packets that have just become complete, have never had barcodes printed and
            // have a positive BarcodeQty. This runs before Refresh so it uses the values that were
            // just saved.
            var barcodePacketIDs = packets
                .Where(x => !CoreUtils.IsEmpty(x.Completed) && CoreUtils.IsEmpty(x.BarcodePrinted) && x.BarcodeQty > 0)
                .Select(x => x.ID).ToArray();

            Heartbeat(TimeSpan.Zero);

            // Clears the current card before Refresh, because completed packets may no longer be
            // on this station's board.
            CurrentKanban = null;
            Refresh();
            
            Progress.Close();

            if (barcodePacketIDs.Length > 0)
            {
                //User selected "Print Barcodes On Complete" on at least one packet in this list, so make the barcodes.
                CreateBarcodes(barcodePacketIDs);
            }
        }

        /// <summary>
        /// The button's Tag holds the percentage as text; a Tag of "50" sets every tracked stage to
        /// 50. A stage is saved only if its start time, percentage or station changed. If a station
        /// was reassigned, the whole panel reloads. Otherwise only the affected cards are rebuilt
        /// in place and the list is rebound. A non-numeric Tag changes nothing.
        /// </summary>
        private void UpdateButtonClick(object sender, RoutedEventArgs e)
        {
            Progress.Show("");

            if (double.TryParse(((sender as Button)!.Tag).ToString(), out double progress))
            {
                var packetsToProcess = new List<Tuple<ManufacturingKanban, ManufacturingPacket, ManufacturingPacketStage>>();

                foreach (var card in TrackingKanbans)
                {
                    var stage = GetPacketStage(card.PacketID);
                    if (stage != null)
                    {
                        packetsToProcess.Add(new Tuple<ManufacturingKanban, ManufacturingPacket, ManufacturingPacketStage>(card, KanbanToPacket(card), stage));
                    }
                }

                var stages = new List<ManufacturingPacketStage>();
                var needsRefresh = false;
                foreach (var (kanban, packet, packetStage) in packetsToProcess)
                {
                    var vc = packetStage;
                    bool updated = false;
                    // A stage that has never started gets its start time on the first update.
                    if (vc.Started == DateTime.MinValue)
                    {
                        vc.Started = DateTime.Now;
                        updated = true;
                    }
                    if (vc.PercentageComplete != progress)
                    {
                        vc.PercentageComplete = progress;
                        updated = true;
                    }
                    if (vc.Station != -1 && vc.Station != CurrentStation)
                    {
                        vc.Station = CurrentStation;
                        needsRefresh = true;
                        updated = true;
                    }
                    if (updated)
                    {
                        stages.Add(vc);
                    }
                }
                Client.Save(stages, "Progress Updated from Factory Floor");

                if (needsRefresh)
                {
                    DoRefresh(true);
                }
                else
                {
                    foreach (var (kanban, packet, stage) in packetsToProcess)
                    {
                        LoadModel(kanban, packet, stage, kanban.Checked, kanban.IsTracking);
                    }
                    // Reassigning the same source forces the control to redraw the rebuilt cards.
                    var source = Kanban.ItemsSource;
                    Kanban.ItemsSource = null;
                    Kanban.ItemsSource = source;
                    
                    LoadKanban();
                }
            }

            Progress.Close();
        }

        /// <summary>
        /// Needs at least one tracked card and a current section, because FindBarcodeReport returns
        /// null without a section.
        /// </summary>
        private void BarcodesButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedPackets = TrackingKanbans.Select(x => x.PacketID).ToArray();
            if (selectedPackets.Length == 0)
            {
                ObmeLor.Wpf.MessageWindow.ShowMessage("Please select a packet before continuing", "No packet selected");
                return;
            }
            if (CurrentSection == null)
            {
                ObmeLor.Wpf.MessageWindow.ShowMessage("Please select a section before continuing", "Error");
                return;
            }

            CreateBarcodes(selectedPackets);

            Refresh();
        }
        

        /// <summary>
        /// Loads the packets and stops with a list of their serials if any belongs to a setout with
        /// a blank number. BarcodePrinted is stamped only where it is empty, so a reprint keeps the
        /// first print time, and only changed packets are saved. If no template is found the stamps
        /// are still saved but no preview appears. Report design is allowed only with
        /// CanDesignReports.
        /// </summary>
        private void CreateBarcodes(Guid[] packetIDs)
        {
            Progress.Show("");

            var packets = ObmeLor.Clients.Client.Query(FilterBuilder.InList(Filter<ManufacturingPacket>.Where(x => x.ID), packetIDs), new Columns<ManufacturingPacket>(ColumnTypeFlags.IncludeID | ColumnTypeFlags.DefaultVisible)).ToList<ManufacturingPacket>();

            var packetsWithoutSetoutNumber = packets.Where(x => string.IsNullOrWhiteSpace(x.Setout.Number)).ToArray();
            if (packetsWithoutSetoutNumber.Any())
            {
                Progress.Close();
                ObmeLor.Wpf.MessageWindow.ShowMessage($"""
                These packets belong to a setout with no number, so a barcode can't be made:

                {string.Join("\n", packetsWithoutSetoutNumber.Select(x => x.Serial))}

                Please give the setout a number and try again.
                """,
               "No setout number");
               return;
            }

            foreach (var packet in packets)
            {
                if (CoreUtils.IsEmpty(packet.BarcodePrinted))
                {
                    packet.BarcodePrinted = DateTime.Now;
                }
            }
            Progress.SetMessage("Creating Delivery Items");

            ObmeLor.Clients.Client.Save(packets.Where(x => x.IsChanged()), "Delivery Barcodes created");

            var template = FindBarcodeReport();

            Progress.Close();

            if (template is null) return;
            template.OptimiseData = true;

            var dataModel = new DeliveryItemDataModel(FilterBuilder.InList(Filter<DeliveryItem>.Where(x => x.ManufacturingPacket.ID), packetIDs));

            ObmeLor.Wpf.Reports.ReportUtils.PreviewReport(template, dataModel, false, Security.IsAllowed<CanDesignReports>());
        }

        /// <summary>
        /// Looks only at "Delivery Items" templates. For factory "North" it loads both "Print Bar
        /// Codes - North" and "Print Bar Codes" and prefers the factory-specific one. When the
        /// factory name is blank, only the generic name is searched.
        /// </summary>
        private ReportTemplate? FindBarcodeReport()
        {
            if (CurrentSection == null) return null;
            
            var factoryName = CurrentSection.Factory.Name;
            var desiredName = "Print Bar Codes" + (!string.IsNullOrWhiteSpace(factoryName) ? $" - {factoryName}" : "");

            var filter = FilterBuilder.IsEqualTo(Filter<ReportTemplate>.Where(x => x.Name), "Print Bar Codes");
            if (desiredName != "Print Bar Codes")
            {
                filter = FilterBuilder.IsEqualTo(filter.Or(x => x.Name), desiredName);
            }

            var reportTemplates = new Client<ReportTemplate>().Load(
                FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(Filter<ReportTemplate>.Where(x => x.DataModel), "Delivery Items").And(x => x.Section), "Delivery Items")
                .And(filter));
            var template = reportTemplates.FirstOrDefault(x => x.Name == desiredName);
            if (template == null)
            {
                template = reportTemplates.FirstOrDefault(x => x.Name == "Print Bar Codes");
            }
            return template;
        }

        /// <summary>
        /// SearchFilter follows every keystroke, but selections are cleared and packets reloaded
        /// only on Enter or when the box is emptied.
        /// </summary>
        private void Search_KeyUp(object sender, KeyEventArgs e)
        {
            SearchFilter = Search.Text;
            if (e.Key == Key.Enter || string.IsNullOrEmpty(Search.Text))
            {
                ClearAllSelections();
                ReloadPackets(true);
            }
        }

    }
}
