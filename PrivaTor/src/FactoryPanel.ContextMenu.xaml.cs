/*
 * Builds the right-click menu for kanban cards on the factory panel and carries out whichever
 * action is picked. When the menu opens, the clicked card is checked and all checked cards are
 * mapped to their packets and packet stages. Only the actions that fit the combined state of that
 * selection and the user's permissions are offered. Each handler receives the array bound to its
 * menu item, changes packets or stages and saves them through Client. It then redraws either by
 * reloading the affected cards with LoadModel and resetting Kanban.ItemsSource, or by calling
 * Refresh. Most handlers finish with ClearChecked so that the selection behind one menu does not
 * carry into the next.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor
{
    
    public partial class FactoryPanel : UserControl, IPanel<ManufacturingPacket>
    {
        /// <summary>
        /// Builds the menu from the whole checked selection rather than from the clicked card
        /// alone. Station values are read as 0 for a packet not in a workload, positive for a
        /// station number and negative for a shared packet.
        /// </summary>
        private void Border_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is ManufacturingKanban kanban)
            {
                // Checking the clicked card makes sure it is part of the selection even when the
                // user right-clicks a card they had not ticked.
                if (!kanban.Checked)
                    kanban.Checked = true;
                var allcheckedkanbans = Kanbans.Where(x => x.Checked).ToArray();

                var packetids = allcheckedkanbans.ToArray(x => x.PacketID);
                var packets = allcheckedkanbans.ToArray(KanbanToPacket);
                // NotNull drops packets that have no stage, and Distinct collapses repeated
                // stages.
                var stages = packetids.Select(GetPacketStage).NotNull().Distinct().ToArray();

                // With nothing usable the method returns before building a menu and leaves
                // e.Handled unset.
                if (packets.Length == 0 || stages.Length == 0)
                    return;

                ContextMenu menu = new ContextMenu();

                if (stages.Any(x => x.Station == 0))
                    menu.AddItem("Add to Current Workload", null, stages, SetCurrent_Click);

                // Removal is offered only when no stage is shared and at least one sits at a
                // station. For example, stations {0, 2} give both Add and Remove, while {2, -1}
                // give neither.
                if (stages.All(x => x.Station >= 0))
                {
                    if (stages.Any(x => x.Station > 0))
                        menu.AddItem("Remove from Current Workload", null, stages, SetPending_Click);
                }

                // A selection that mixes tracked and untracked cards gets both Track and Stop
                // Tracking.
                if (allcheckedkanbans.Any(x => !TrackingKanbans.Contains(x)))
                    menu.AddItem("Track Time", null, allcheckedkanbans, TrackTime_Click);

                if (allcheckedkanbans.Any(x => TrackingKanbans.Contains(x)))
                    menu.AddItem("Stop Tracking Time", null, allcheckedkanbans, StopTrackTime_Click);

                menu.AddItem("Assign To / Edit Trolley(s)", null, allcheckedkanbans, SetTrolleyClick);
                // Trolleys are read from the packets, so the Clear item depends on stored packet
                // data rather than on the cards.
                if (packets.Any(x => !x.Trolleys.IsNullOrWhiteSpace()))
                    menu.AddItem("Clear From Trolley(s)", null, allcheckedkanbans, ClearTrolleyClick);

                menu.AddSeparatorIfNeeded();

                if (Security.IsAllowed<CanManageManufacturingPacketStatus>())
                {
                    if (packets.Any(x => !x.Priority))
                        menu.AddItem("Flag As Priority", null, packets, SetPriority_Click);

                    if (packets.Any(x => x.Priority))
                        menu.AddItem("Clear Priority Flag", null, packets, ClearPriority_Click);
                }

                menu.AddItem("View/Update Issues", null, packets, EditIssues_Click);

                if (Security.IsAllowed<CanManageManufacturingPacketStatus>())
                {
                    if (packets.Any(x => !x.OnHold))
                        menu.AddItem("Put Packet on Hold", null, packets, SetHold_Click);

                    if (packets.Any(x => x.OnHold))
                        menu.AddItem("Release Packet from Hold", null, packets, ClearHold_Click);
                }

                if (Security.IsAllowed<CanDistributePackets>())
                {
                    if (packets.Any(x => !x.Distributed))
                        menu.AddItem("Mark Packet as Distributed", null, packets, SetDistributed_Click);

                    if (packets.Any(x => x.Distributed))
                        menu.AddItem("Clear Distributed Flag", null, packets, ClearDistributed_Click);
                }

                menu.AddSeparatorIfNeeded();

                // Share and Move appear only when every stage is at a positive station. Otherwise
                // Clear Shared appears if any stage is negative, so stations {0, -1} show only
                // Clear Shared here.
                if (stages.All(x => x.Station > 0))
                {
                    menu.AddItem("Share with All Stations", null, stages, SetShared_Click);

                    var moveTo = menu.AddItem("Move Packet to Station");
                    // A null CurrentSection gives zero stations and an empty submenu. With 4
                    // stations and CurrentStation 2, the items are 1, 3 and 4.
                    for(int i = 1; i <= (CurrentSection?.Stations ?? 0); i++)
                    {
                        if (i == CurrentStation)
                            continue;
                        // The station number and the stages travel together as a tuple, which
                        // MovePacketClick unpacks.
                        moveTo.AddItem(StationLabel(CurrentSection, i), null, (i, stages), MovePacketClick);
                    }
                }
                else if(stages.Any(x => x.Station < 0))
                {
                    menu.AddItem("Clear Shared Flag", null, stages, ClearShared_Click);
                }

                menu.AddSeparatorIfNeeded();

                menu.AddItem("Request Materials", null, packets, RequestMaterials_Click);

                // The menu is opened by hand and the event is marked handled, so no other menu is
                // shown for this click.
                menu.IsOpen = true;

                e.Handled = true;
            }
        }

        /// <summary>
        /// Unticks every checked card. Almost every handler calls it last.
        /// </summary>
        private void ClearChecked()
        {
            foreach (var kanban in Kanbans.Where(x => x.Checked))
                kanban.Checked = false;
        }

        /// <summary>
        /// Adds the cards to TrackingKanbans and flags them as tracking.
        /// </summary>
        private void TrackTime_Click(ManufacturingKanban[] kanbans)
        {
            foreach (var kanban in kanbans)
            {
                TrackingKanbans.Add(kanban);
                kanban.IsTracking = true;
                // The selected colour wins over the tracking colour for a card that is also the
                // selected one.
                kanban.SelectedColor = kanban.IsSelected ? SELECTED_COLOR : TRACKING_COLOR;
            }

            ClearChecked();

            // Setting ItemsSource to null and back makes the board bind its items again, so the
            // changed colours and fields appear.
            var itemsSource = Kanban.ItemsSource;
            Kanban.ItemsSource = null;
            Kanban.ItemsSource = itemsSource;
        }

        /// <summary>
        /// Reverses TrackTime_Click and also deselects the cards, returning each to its own
        /// ColorKey colour.
        /// </summary>
        private void StopTrackTime_Click(ManufacturingKanban[] kanbans)
        {
            foreach(var kanban in kanbans)
            {
                TrackingKanbans.Remove(kanban);
                kanban.IsTracking = false;
                kanban.IsSelected = false;
                kanban.SelectedColor = kanban.ColorKey;
            }

            var itemsSource = Kanban.ItemsSource;
            Kanban.ItemsSource = null;
            Kanban.ItemsSource = itemsSource;

            // When the current card stops being tracked, selection moves to the first card still
            // tracked, or to null if none remain.
            if (kanbans.Contains(CurrentKanban))
            {
                CurrentKanban = TrackingKanbans.FirstOrDefault();
                UpdateSelectedKanban(true);
            }

            ClearChecked();
        }

        /// <summary>
        /// Gathers the trolley codes already on the chosen cards, lets the user pick trolleys, and
        /// then writes the same picked list onto every chosen packet.
        /// </summary>
        private void SetTrolleyClick(ManufacturingKanban[] kanbans)
        {
            var trolleys = new HashSet<string>();
            foreach (var kanban in kanbans)
            {
                if (!string.IsNullOrWhiteSpace(kanban.Trolleys))
                {
                    // Codes are stored as one comma-joined string. Cards holding "T1,T2" and "T3"
                    // seed the set with T1, T2 and T3, and the HashSet drops any repeats.
                    if (kanban.Trolleys.Contains(','))
                    {
                        foreach (var item in kanban.Trolleys.Split(','))
                            trolleys.Add(item);
                    }
                    else trolleys.Add(kanban.Trolleys);
                }
            }
            var selectWindow = new MultiSelectWindow(typeof(ManufacturingTrolley), Array.Empty<Guid>(), trolleys);
            // ShowDialog returns a nullable bool. Cancel or null saves nothing, but the checks are
            // still cleared below.
            if (selectWindow.ShowDialog() ?? false)
            {
                using var _ = new WaitCursor();
                var codes = new List<String>();

                foreach (ManufacturingTrolley trolley in selectWindow.Values)
                    codes.Add(trolley.Code);

                {
                    var updates = new List<ManufacturingPacket>();

                    foreach (var kanban in kanbans)
                    {
                        var packet = KanbanToPacket(kanban);
                        var stage = GetPacketStage(packet.ID);
                        // The joined list replaces whatever trolleys each packet had before.
                        // Picking T1 and T3 writes "T1,T3" to all of them.
                        packet.Trolleys = string.Join(",", codes);
                        updates.Add(packet);
                        // A packet without a stage is still saved, but its card is not reloaded.
                        if (stage != null)
                        {
                            LoadModel(kanban, packet, stage, true, TrackingKanbans.Contains(kanban));
                        }
                    }

                    if(updates.Count > 0)
                    {
                        // The save task is handed to CoreUtils.LogIfFail rather than awaited, so
                        // the board redraws before the save finishes.
                        CoreUtils.LogIfFail(Client.SaveAsync(updates, $"Set Trolley to {string.Join(',', codes)}"));

                        var itemsSource = Kanban.ItemsSource;
                        Kanban.ItemsSource = null;
                        Kanban.ItemsSource = itemsSource;
                    }
                }
            }
            ClearChecked();
        }

        /// <summary>
        /// Empties the trolley string on every chosen packet, saves them as one batch and reloads
        /// the cards that have a stage.
        /// </summary>
        private void ClearTrolleyClick(ManufacturingKanban[] kanbans)
        {
            using var _ = new WaitCursor();
            var updates = new List<ManufacturingPacket>();

            foreach(var kanban in kanbans)
            {
                var packet = KanbanToPacket(kanban);
                var stage = GetPacketStage(kanban.PacketID);
                packet.Trolleys = "";
                updates.Add(packet);
                if(stage is not null)
                {
                    LoadModel(kanban, packet, stage, true, TrackingKanbans.Contains(kanban));
                }
            }

            if(updates.Any())
            {
                CoreUtils.LogIfFail(Client.SaveAsync(updates, "Removed From Trolley"));

                var itemsSource = Kanban.ItemsSource;
                Kanban.ItemsSource = null;
                Kanban.ItemsSource = itemsSource;
            }

            ClearChecked();
        }

        /// <summary>
        /// Moves the stages into this station's workload, then selects the card of the first
        /// stage's packet. The kanban ID is a string, so the packet ID is converted before
        /// comparing, and a missing card leaves CurrentKanban null.
        /// </summary>
        private void SetCurrent_Click(ManufacturingPacketStage[] stages)
        {
            AddPacketToCurrentWorkload(stages);

            CurrentKanban = Kanbans.FirstOrDefault(x => x.ID.Equals(stages.First().Parent.ID.ToString()));
            UpdateSelectedKanban(false);
            ClearChecked();
        }

        /// <summary>
        /// Only stages at station 0 are claimed. They get CurrentStation and a start time of now,
        /// and stages already elsewhere are left alone. The params keyword lets a caller pass a
        /// single stage.
        /// </summary>
        private void AddPacketToCurrentWorkload(params ManufacturingPacketStage[] stages)
        {
            var updates = new List<ManufacturingPacketStage>();
            foreach (var stage in stages)
            {
                if (stage.Station == 0)
                {
                    stage.Station = CurrentStation;
                    stage.Started = DateTime.Now;

                    updates.Add(stage);
                }
            }
            if (updates.Count > 0)
            {
                using var _ = new WaitCursor();
                CoreUtils.LogIfFail(Client.SaveAsync(updates, $"Moved Packet to Station {CurrentStation}"));

                foreach(var update in updates)
                {
                    // Packets is looked up by the parent ID of each saved stage so LoadModel gets
                    // the matching packet.
                    var packet = Packets[update.Parent.ID];
                    var kanban = Kanbans.FirstOrDefault(x => x.PacketID == update.Parent.ID);
                    if (kanban != null)
                    {
                        LoadModel(kanban, packet, update, true, TrackingKanbans.Contains(kanban));
                    }
                }
            }
            ClearChecked();
        }

        /// <summary>
        /// Sends every stage not at station 0 back to 0 and resets Started to DateTime.MinValue.
        /// </summary>
        private void SetPending_Click(ManufacturingPacketStage[] stages)
        {
            var updates = new List<ManufacturingPacketStage>();
            foreach (var stage in stages)
            {
                if (stage.Station != 0)
                {
                    stage.Station = 0;
                    stage.Started = DateTime.MinValue;

                    updates.Add(stage);
                }
            }
            if (updates.Count > 0)
            {
                using var _ = new WaitCursor();
                CoreUtils.LogIfFail(Client.SaveAsync(updates, $"Removed Packet from Station {CurrentStation}"));

                foreach (var update in updates)
                {
                    var packet = Packets[update.Parent.ID];
                    var kanban = Kanbans.FirstOrDefault(x => x.PacketID == update.Parent.ID);
                    if (kanban != null)
                    {
                        LoadModel(kanban, packet, update, true, TrackingKanbans.Contains(kanban));
                    }
                }

                // Selection moves to the card of the first stage that changed.
                var selectedID = updates[0].Parent.ID;
                CurrentKanban = Kanbans.FirstOrDefault(x => x.PacketID == selectedID);
                UpdateSelectedKanban(true);
            }
            ClearChecked();
        }

        /// <summary>
        /// Sets one bool property on every packet through a setter resolved from the expression. It
        /// saves them in a single synchronous call and reloads the panel. The save note is the
        /// property name followed by " Flag Set" or " Flag Cleared".
        /// </summary>
        private void UpdateFlag(ManufacturingPacket[] packets, Expression<Func<ManufacturingPacket, bool>> property, bool value)
        {
            var updates = new List<ManufacturingPacket>();
            foreach (var packet in packets)
            {
                DatabaseSchema.PropertyStrict(property).Setter()(packet, value);
                updates.Add(packet);
            }
            // An empty array saves nothing and skips Refresh, but the checks are still cleared.
            if (updates.Count > 0)
            {
                using var _ = new WaitCursor();
                Client.Save(updates, property.GetFullPropertyName() + " Flag " + (value ? "Set" : "Cleared"));
                Refresh();
            }
            ClearChecked();
        }

        private void SetPriority_Click(ManufacturingPacket[] packets) => UpdateFlag(packets, x => x.Priority, true);
        private void ClearPriority_Click(ManufacturingPacket[] packets) => UpdateFlag(packets, x => x.Priority, false);

        /// <summary>
        /// Edits the packet's Problem object in place and saves the packet only if the editor
        /// reports a change.
        /// </summary>
        private void EditIssues_Click(ManufacturingPacket[] packets)
        {
            if(packets.Length != 1)
            {
                MessageWindow.ShowMessage("You can only edit one packet at a time", "Error");
                return;
            }

            var pkt = packets[0];
            if (DynamicGridUtils.EditObject(pkt.Problem))
            {
                // The save runs inside a modal progress window, and the panel reloads after it
                // returns.
                Progress.ShowModal("Updating Issues", progress =>
                {
                    Client.Save(pkt, "Updated Issues");
                });
                Refresh();
            }

            ClearChecked();
        }

        /// <summary>
        /// If the user answers No, UpdateFlag is never called, so nothing is saved and the cards
        /// stay checked.
        /// </summary>
        private void SetHold_Click(ManufacturingPacket[] packets)
        {
            if (MessageWindow.ShowYesNo("Are you sure you wish to set this packet on hold?", "Set Hold"))
            {
                UpdateFlag(packets, x => x.OnHold, true);
            }
        }

        private void ClearHold_Click(ManufacturingPacket[] packets)
        {
            if (MessageWindow.ShowYesNo("Are you sure you wish to release this packet from hold?", "Set Hold"))
            {
                UpdateFlag(packets, x => x.OnHold, false);
            }
        }

        private void SetDistributed_Click(ManufacturingPacket[] packets) => UpdateFlag(packets, x => x.Distributed, true);
        private void ClearDistributed_Click(ManufacturingPacket[] packets) => UpdateFlag(packets, x => x.Distributed, false);

        /// <summary>
        /// Marks stages at a positive station as shared by setting their station to -1. Stages that
        /// are pending or already shared are skipped.
        /// </summary>
        private void SetShared_Click(ManufacturingPacketStage[] stages)
        {
            var updates = new List<ManufacturingPacketStage>();
            foreach (var stage in stages)
            {
                if (stage.Station > 0)
                {
                    stage.Station = -1;
                    updates.Add(stage);
                }
            }
            if (updates.Count > 0)
            {
                using var _ = new WaitCursor();
                Client.Save(updates, "Set Packet as Shared");
                Refresh();
            }
            ClearChecked();
        }

        /// <summary>
        /// Only stages at exactly -1 are changed, and they go to the viewer's CurrentStation, not
        /// to the station they held before sharing.
        /// </summary>
        private void ClearShared_Click(ManufacturingPacketStage[] stages)
        {
            var updates = new List<ManufacturingPacketStage>();
            foreach (var stage in stages)
            {
                if (stage.Station == -1)
                {
                    stage.Station = CurrentStation;
                    updates.Add(stage);
                }
            }
            if (updates.Count > 0)
            {
                using var _ = new WaitCursor();
                Client.Save(updates, "Cleared Shared flag from Packet");
                Refresh();
            }
            ClearChecked();
        }

        /// <summary>
        /// Unlike AddPacketToCurrentWorkload, this sets the station on every stage passed in and
        /// leaves Started untouched.
        /// </summary>
        private void MovePacketClick((int _station, ManufacturingPacketStage[] _stages) item)
        {
            var (station, stages) = item;
            foreach (var stage in stages)
            {
                stage.Station = station;
            }
            // The save and the reload both run under the wait cursor.
            using (var _ = new WaitCursor())
            {
                Client.Save(stages, $"Moved Packet to Station #{station}");
                Refresh();
            }

            ClearChecked();
        }


        /// <summary>
        /// Hands the packets to CreatePickingList together with a callback that loads the
        /// ManufacturingPanelProperties configuration.
        /// </summary>
        private void RequestMaterials_Click(ManufacturingPacket[] packets)
        {
            ManufacturingPanelColumn.CreatePickingList(packets, true,
                    () => new GlobalConfiguration<ManufacturingPanelProperties>("").Load());

            ClearChecked();
        }
    }
}
