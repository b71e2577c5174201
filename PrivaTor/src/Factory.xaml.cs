/*
 * Loads unfinished manufacturing packets and their open stages from the server, turns those that
 * fit the current section and station into kanban card models, and shows them sorted in the Kanban
 * control. Refresh calls DoRefresh, which checks readiness and then calls ReloadPackets. With
 * reloaddata true, ReloadPackets runs one combined query and rebuilds the shared Stages, Packets
 * and PacketIDs caches; with false it only rebuilds the cards from those caches. Checked and
 * tracking state, and CurrentKanban, are carried across each rebuild by packet ID, because every
 * card model is recreated.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Linq;
using System.Collections.ObjectModel;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for Factory.xaml
    /// </summary>
    public partial class FactoryPanel : UserControl, IPanel<ManufacturingPacket>
    {
        /// <summary>
        /// Uses the section's own name for the station when it gives one; otherwise, or when
        /// section is null, station 3 becomes "Station #3".
        /// </summary>
        private static string StationLabel(ManufacturingSection section, int station)
        {
            return section?.GetStationName(station) ?? $"Station #{station}";
        }

        /// <summary>
        /// Stages maps a packet ID to its uncompleted stage rows. This returns the first row whose
        /// ManufacturingSection matches _settings.Section, or null when the packet has no rows or
        /// none for that section.
        /// </summary>
        private ManufacturingPacketStage GetPacketStage(Guid packetID)
        {
            if (Stages.TryGetValue(packetID, out var items))
            {
                return items.FirstOrDefault( x => x.ManufacturingSection.ID == _settings.Section);
            }
            return null;
        }

        /// <summary>
        /// Holds every card built by the last rebuild; the Kanban control shows a sorted view over
        /// this collection.
        /// </summary>
        public ObservableCollection<ManufacturingKanban> Kanbans { get; set; }

        // Clears all selections out
        private void ClearAllSelections()
        {
            foreach (var kanbanItem in Kanbans.Where(x => x.Checked))
                kanbanItem.Checked = false;

            CurrentKanban = null;

            TrackingKanbans.Clear();

            // Runs last, so it sees the already cleared checks, current card and tracking list.
            UpdateSelectedKanban(true, false);
        }

        private ManufacturingPacket KanbanToPacket(ManufacturingKanban kanban)
        {
            // Uses the indexer rather than TryGetValue, so the kanban's packet must be in Packets
            // from the last data load.
            return Packets[kanban.PacketID];
        }

        #region Loading Entries
        
        private void ReloadPackets(bool reloaddata)
        {
            // Both using declarations are disposed when the method returns, including the path
            // that skips reloading.
            using var profiler = new Profiler(true, "ReloadPackets");
            using var waitCursor = new WaitCursor();
                    
            if (reloaddata)
            {
                var section = CurrentSection == null ? CoreUtils.FullGuid : CurrentSection.ID;

                // A packet qualifies when it is not completed, is approved, is not archived and is
                // not on hold. It also needs either no valid order item or a received one, and
                // either a current stage in this section or the Distributed flag.
                Filter<ManufacturingPacket> packetsFilter =
                    Filter<ManufacturingPacket>.Where(x => x.Completed).IsEqualTo(DateTime.MinValue)
                        .And(x => x.Approved).IsNotEqualTo(null)
                        .And(x => x.Archived).IsEqualTo(DateTime.MinValue)
                        .And(x => x.OnHold).IsEqualTo(false)
                        .And(CoreUtils.NotLinkValid<ManufacturingPacket, PurchaseOrderItemLink>(Filter<ManufacturingPacket>.Where(x => x.OrderItem))
                            .Or(x => x.OrderItem.ReceivedDate).IsNotEqualTo(DateTime.MinValue))
                        .And(Filter<ManufacturingPacket>.Where(x => x.Stage.SectionID).IsEqualTo(section)
                            .Or(x => x.Distributed).IsEqualTo(true));

                if (!string.IsNullOrWhiteSpace(SearchFilter))
                {
                    packetsFilter = packetsFilter.TextSearch(SearchFilter, 
                        x => x.Setout.Job.JobNumber,
                        x => x.Setout.Job.Name,
                        x => x.Setout.Number,
                        x => x.Setout.Location,
                        x => x.Title,
                        x => x.Serial, 
                        x => x.Trolleys, 
                        x => x.Location
                        );
                }
                
                // Reuses packetsFilter as a subquery, so stages are fetched only for qualifying
                // packets, and only stages that are not completed.
                var stageQuery = new KeyedQueryDef<ManufacturingPacketStage>(
                    Filter<ManufacturingPacketStage>.Where(x => x.Completed).IsEqualTo(DateTime.MinValue)
                        .And(x => x.Parent.ID).InQuery(packetsFilter, x=>x.ID),
                    Columns.None<ManufacturingPacketStage>()
                        .Add(x => x.ID)
                        .Add(x => x.Parent.ID)
                        .Add(x => x.Station)
                        .Add(x => x.QualityStatus)
                        .Add(x => x.PercentageComplete)
                        .Add(x => x.Time)
                        .Add(x => x.Started)
                        .Add(x=>x.FormData)
                        .Add(x=>x.Completed)
                        .Add(x=>x.FormCompleted)
                        .Add(x => x.FormCompletedBy.ID)
                        .Add(x=>x.Sequence)
                        .Add(x=>x.QualityNotes)
                        .Add(x=>x.SectionID)
                        .Add(x=>x.ManufacturingSection.ID)
                );

                // Sorted by priority descending, then setout number; PacketIDs keeps this order
                // and later drives the card loop. Custom properties of the packet type are fetched
                // as well.
                var packetQuery = new KeyedQueryDef<ManufacturingPacket>(packetsFilter,
                    Columns.None<ManufacturingPacket>()
                        .Add(x => x.ID)
                        .Add(x => x.Serial)
                        .Add(x => x.Title)
                        .Add(x => x.Quantity)
                        .Add(x => x.BarcodeQty)
                        .Add(x => x.Setout.ID)
                        .Add(x => x.Setout.Number)
                        .Add(x => x.Setout.Job.ID)
                        .Add(x => x.Setout.Job.JobNumber)
                        .Add(x => x.Setout.Job.Name)
                        .Add(x => x.Setout.Group.ID)
                        .Add(x => x.Setout.Group.Name)
                        .Add(x => x.Setout.Group.Job.JobNumber)
                        .Add(x => x.Setout.Group.OptimizationDocument.ID)
                        .Add(x => x.DueDate)
                        .Add(x => x.Setout.Location)
                        .Add(x=>x.Priority)
                        .Add(x=>x.EstimatedDate)
                        .Add(x=>x.Distributed)
                        .Add(x=>x.Stage.ID)
                        .Add(x=>x.Stage.SectionID)
                        .Add(x=>x.Stage.Section)
                        .Add(x => x.BarcodePrinted)
                        .Add(x => x.ManufacturingTemplate.ID)
                        .Add(x => x.ManufacturingTemplate.Name)
                        .Add(x => x.ManufacturingTemplate.Code)
                        .Add(x => x.Trolleys)
                        .Add(x => x.Location)
                        .Add(x => x.Height)
                        .Add(x => x.Width)
                        .Add(x => x.Length)
                        .Add(x => x.OrderItem.ID)
                        .Add(x => x.OrderItem.PurchaseOrder.Supplier.Code)
                        .Add(x => x.OrderItem.PurchaseOrder.PONumber)
                        .Add(x => x.OrderItem.Consignment.EstimatedWarehouseArrival)
                        .Add(x => x.OrderItem.ReceivedReference)
                        .Add(x=>x.OrderItem.ReceivedDate)
                        .Add(x=>x.WaterMark)
                        .Add(x=>x.Problem.Notes)
                        .Add(x=>x.Problem.Resolved)
                        .Add(x=>x.Problem.AssignedTo.ID)
                        .Add(x=>x.OnHold)
                        .Add(DatabaseSchema.Properties(typeof(ManufacturingPacket)).Where(x => x is CustomProperty).Select(x => x.Name).ToArray()),
                    new SortOrder<ManufacturingPacket>(x => x.Priority, SortDirection.Descending)
                        .ThenBy(x => x.Setout.Number));
                
                // Both queries go to the server in a single call.
                var results = ObmeLor.Clients.Client.QueryMultiple(stageQuery, packetQuery);

                // Grouping by parent packet ID gives the lookup that GetPacketStage searches.
                Stages = results.Get<ManufacturingPacketStage>().ToObjects<ManufacturingPacketStage>().GroupByDictionary(x => x.Parent.ID);

                // Rebuilt from scratch, so packets that no longer match the filter drop out of the
                // caches.
                Packets = new();
                PacketIDs.Clear();
                
                foreach (var item in results.Get<ManufacturingPacket>().ToObjects<ManufacturingPacket>())
                {
                    PacketIDs.Add(item.ID);
                    Packets[item.ID] = item;
                }
            }

            // Captured before the models are discarded, keyed by packet ID, so the new models can
            // restore them.
            var checkedPackets = Kanbans.Where(x => x.Checked).Select(x => x.PacketID).ToHashSet();
            var trackingPackets = TrackingKanbans.Select(x => x.PacketID).ToHashSet();

            Kanbans.Clear();
            TrackingKanbans.Clear();

            foreach (var packetID in PacketIDs)
            {
                if (Packets.TryGetValue(packetID, out var packet))
                {
                    var distributed = packet.Distributed;
                    var stage = GetPacketStage(packetID);

                    // A packet with no open stage in the configured section gets no card.
                    if (stage != null)
                    {
                        // Non-distributed packets always get a card here; distributed ones only
                        // while their stage's Completed is empty.
                        if (!distributed || CoreUtils.IsEmpty(stage.Completed))
                        {
                            CreateKanban(packet, stage, checkedPackets.Contains(packetID), trackingPackets.Contains(packetID));
                        }
                    }
                }
            }
            
            // The sort is lazy, so it reads Kanbans whenever it is enumerated. "Current Workload"
            // sorts before "Not Yet Started", then tagged (priority) cards come first, then
            // earlier due dates, then job name.
            var order =
                Kanbans
                    .OrderBy(x => x.Assignee)
                    .ThenByDescending(x => x.Tags.Length)
                    .ThenBy(x => x.DueDate)
                    .ThenBy(x => x.JobName);

            if (CurrentKanban != null)
            {
                // Repoints the selection to the new model for the same packet, or to the first
                // sorted card if that packet is gone. It stays null when there are no cards.
                CurrentKanban = Kanbans.FirstOrDefault(x => x.PacketID == CurrentKanban.PacketID) ?? order.FirstOrDefault();
            }

            // Clearing first makes the control drop its old items before it takes the new sorted
            // sequence.
            Kanban.ItemsSource = null;
            Kanban.ItemsSource = order;
            UpdateSelectedKanban(true, false);
        }

        private void CreateKanban(ManufacturingPacket packet, ManufacturingPacketStage stage, bool isChecked, bool isTracking)
        {
            // Station 0 is pending and shown only when PendingVisible is set. Station -1 is shown
            // at every station. Any other station must equal CurrentStation, so with
            // CurrentStation 2 a stage at station 3 gets no card.
            if ((PendingVisible && stage.Station == 0) ||
                stage.Station == -1 || stage.Station == CurrentStation)
            {
                var model = new ManufacturingKanban();

                LoadModel(model, packet, stage, isChecked, isTracking);

                Kanbans.Add(model);

                // TrackingKanbans is rebuilt here from the restored IsTracking flag.
                if (model.IsTracking)
                    TrackingKanbans.Add(model);
            }
        }

        private void LoadModel(ManufacturingKanban model, ManufacturingPacket packet, ManufacturingPacketStage stage, bool isChecked, bool isTracking)
        {
            // With no current section the model keeps its default values, but CreateKanban still
            // adds it.
            if (CurrentSection is null)
                return;
            var isPending = stage.Station == 0;

            // A null Notes gives an empty string, which later hides the issues icon.
            string issuesText = string.Join("\n==========================", packet.Problem.Notes ?? []);

            model.TemplateID = packet.ManufacturingTemplate.ID;
            model.PacketID = packet.ID;
            // With Serial P12, Quantity 4, BarcodeQty 2 and Title Door this gives "P12: 4 x Door";
            // with equal quantities it gives "P12: Door".
            model.Title = $"{packet.Serial}: {(packet.Quantity != packet.BarcodeQty ? $"{packet.Quantity} x " : "")}{packet.Title}";
            if (!string.IsNullOrWhiteSpace(packet.WaterMark))
            {
                model.Title = "[" + packet.WaterMark + "] " + model.Title;
            }
            model.Quantity = packet.BarcodeQty;
            model.JobName = $"{packet.Setout.Number}: {packet.Setout.Job.Name}";
            model.DueDate = packet.DueDate;
            model.GroupID = packet.Setout.Group.ID;


            List<string> descriptions = new List<string>();
            
            // The packet's own location wins; the setout location is used only when it is empty.
            descriptions.Add(string.IsNullOrEmpty(packet.Location) ? packet.Setout.Location : packet.Location);

            if (packet.OrderItem.ID != Guid.Empty)
            {
                descriptions.Add($"{packet.OrderItem.PurchaseOrder.Supplier.Code} ({packet.OrderItem.PurchaseOrder.PONumber}) RCVD {packet.OrderItem.ReceivedDate:dd MMM yy} {(string.IsNullOrWhiteSpace(packet.OrderItem.ReceivedReference) ? "" : ": " + packet.OrderItem.ReceivedReference)}");
            }

            model.Description = string.Join("\n", descriptions);

            // A printed barcode shows the barcode icon; otherwise a zero barcode quantity shows
            // the disabled icon, and anything else shows none.
            model.Image = !CoreUtils.IsEmpty(packet.BarcodePrinted) ? barcode : (packet.BarcodeQty == 0 ? disabled : null);
            model.IsSelected = packet.ID == CurrentKanban?.PacketID;
            model.Tags = packet.Priority ? ["PRIORITY"] : [];
            model.Category = CurrentSection.ID.ToString();
            // Precedence: an order item gives the treated colour, then priority, then pending
            // gives the QA colour. A started stage compares its due and estimated dates, with each
            // empty date replaced by today.
            model.ColorKey = packet.OrderItem.ID != Guid.Empty ? TREATED_COLOR : packet.Priority ? PRIORITY_COLOR : !isPending ? GetColor(CoreUtils.IsEmpty(packet.DueDate) ? DateTime.Today : packet.DueDate, CoreUtils.IsEmpty(packet.EstimatedDate) ? DateTime.Today : packet.EstimatedDate) : QA_COLOR;
            // The selected colour wins over the tracking colour, which wins over the card's own
            // colour.
            model.SelectedColor = packet.ID == CurrentKanban?.PacketID ? SELECTED_COLOR : isTracking ? TRACKING_COLOR : model.ColorKey;
            model.SharedColor = stage.Station.Equals(-1) ? SHARED_COLOR : model.ColorKey;
            model.Checked = isChecked;
            model.SetoutID = packet.Setout.ID;
            model.Assignee = isPending ? "Not Yet Started" : "Current Workload";
            // Blank when the packet has no stage, "PENDING" at station 0, otherwise the whole
            // percentage, so 37.6 shows as "38%".
            model.Status = packet.Stage.ID == Guid.Empty ? " " : isPending ? "PENDING" : $"{stage.PercentageComplete:F0}%";

            try
            {
                // A distributed packet whose stage is in another section shows that section's name
                // in upper case, or nothing if the name is empty. One in this section shows
                // "DISTRIB", and a packet that is not distributed shows nothing. On an exception
                // the error is logged and Flags keeps its previous value.
                model.Flags = packet.Distributed
                    ? packet.Stage.SectionID != CurrentSection.ID
                        ? string.IsNullOrEmpty(packet.Stage.Section) ? "" : packet.Stage.Section.ToUpper().Trim()
                        : "DISTRIB"
                    : "";
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
            }

            model.Issues = issuesText;
            // Unresolved problems show the normal speech bubble; resolved ones show the grey one.
            model.IssuesImage = string.IsNullOrWhiteSpace(issuesText) ? null : (CoreUtils.IsEmpty(packet.Problem.Resolved) ? speechbubble : grayspeechbubble);
            model.Trolleys = packet.Trolleys;
            model.IsTracking = isTracking;
        }

        /// <summary>
        /// With an estimate on day 12, a due date on day 10 is overdue, day 15 is nearly due
        /// because it falls within seven days, and day 20 is not yet due.
        /// </summary>
        private string GetColor(DateTime duedate, DateTime estdate)
        {
            var color = NOTYETDUE_COLOR;
            if (duedate < estdate)
            {
                color = OVERDUE_COLOR;
            }
            else if (duedate < estdate.AddDays(7))
            {
                color = NEARLYDUE_COLOR;
            }

            return color;
        }

        #endregion


        private void DoRefresh(bool reloaddata)
        {
            // Does nothing until the panel is ready and at least one section is loaded.
            if (!IsReady || Sections == null || Sections.Length == 0)
                return;

            ReloadPackets(reloaddata);

            // The button label depends on whether FindBarcodeReport finds a report.
            BarcodesButton.Content = FindBarcodeReport() is null ? "Create Delivery Items":"Print Barcodes";
        }
        /// <summary>
        /// Always reloads from the server; DoRefresh(false) is the path that only rebuilds the
        /// cards.
        /// </summary>
        public void Refresh()
        {
            DoRefresh(true);
        }
    }
}
