/*
 * Creates manufacturing packets for setouts, either from saved packet sets or one at a time from a
 * template group, and gives each packet a unique serial. CreateFromSets and CreateIndividual each
 * load what they need in one query, build new packets in memory and save them as one batch. Only
 * after that save do they call SaveStages, which copies each template's stages onto the packets
 * using their IDs. GenerateSerialNumber is shared by both paths and is always given the existing
 * packets plus those built earlier in the same batch. The remaining helpers supply query columns,
 * item ordering and the menu that starts these operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace PrivaTor
{
    public static class ManufacturingPacketFactory
    {
        /// <summary>
        /// Serials take the form setout number, optional group code, then a three-digit counter,
        /// and the lowest unused counter wins. For example, with Number "S100", group "GA" and
        /// existing "S100-GA-001" and "S100-GA-003", the result is "S100-GA-002", so gaps left by
        /// deleted packets are refilled.
        /// </summary>
        public static string GenerateSerialNumber(Setout setout, string groupCode, IEnumerable<ManufacturingPacket> packets)
        {
            var serialbase = setout.Number + "-";
            if (!groupCode.IsNullOrWhiteSpace())
                serialbase += groupCode + "-";

            // The prefix filter only narrows the search. A setout-only prefix "S100-" also matches
            // "S100-GA-001", but the exact comparison below keeps such serials from blocking
            // "S100-001".
            var packetsForSetout = packets.Where(x => x.Serial.StartsWith(serialbase)).ToArray();
            var iSerial = 1;

            // D3 pads to at least three digits, so 1000 and above print in full rather than
            // wrapping.
            while (packetsForSetout.Any(x => string.Equals(x.Serial, $"{serialbase}{iSerial:D3}")))
                iSerial++;

            return $"{serialbase}{iSerial:D3}";
        }

        /// <summary>
        /// These are the columns BuildPackets and CreateFromSets read: Set.Code for ordering and
        /// audit notes, Sequence for ordering, TemplateGroup.Code for serials, and
        /// TemplateGroup.Watermark as the watermark fallback.
        /// </summary>
        public static Columns<ManufacturingPacketSetItem> SetItemColumns()
        {
            return Columns.None<ManufacturingPacketSetItem>()
                .Add(x => x.ID)
                .Add(x => x.Set.ID)
                .Add(x => x.Set.Code)
                .Add(x => x.TemplateGroup.ID)
                .Add(x => x.TemplateGroup.Code)
                .Add(x => x.TemplateGroup.Description)
                .Add(x => x.TemplateGroup.Watermark)
                .Add(x => x.ManufacturingTemplate.ID)
                .Add(x => x.ManufacturingTemplate.Code)
                .Add(x => x.ManufacturingTemplate.Name)
                .Add(x => x.Title)
                .Add(x => x.Quantity)
                .Add(x => x.BarcodeQty)
                .Add(x => x.WaterMark)
                .Add(x => x.Location)
                .Add(x => x.Sequence);
        }

        // Stable sort: primary by Set.Code, secondary by Sequence.
        public static ManufacturingPacketSetItem[] OrderItems(IEnumerable<ManufacturingPacketSetItem> items)
        {
            return items
                .OrderBy(x => x.Set.Code)
                .ThenBy(x => x.Sequence)
                .ToArray();
        }

        // Packet sets marked as visible, sorted by code.
        public static ManufacturingPacketSet[] LoadVisiblePacketSets()
        {
            return Client.Query<ManufacturingPacketSet>(new Filter<ManufacturingPacketSet>(x => x.Visible).IsEqualTo(true),
                Columns.None<ManufacturingPacketSet>()
                    .Add(x => x.ID)
                    .Add(x => x.Code)
                    .Add(x => x.Description),
                new SortOrder<ManufacturingPacketSet>(x => x.Code))
                .ToObjects<ManufacturingPacketSet>()
                .ToArray();
        }

        /// <summary>
        /// Populate the 'Create Packets' menu: a sub-menu of the available packet sets, an optional
        /// duplicate entry supplied by the caller, then one item per Template Group, plus a
        /// Miscellaneous item with no template group.
        /// </summary>
        public static void BuildCreatePacketsMenu(ItemsControl menu, ManufacturingPacketSet[] packetSets,
            CoreTable templateGroups, Action<ManufacturingPacketSet> onSet, Action<ManufacturingTemplateGroup> onGroup,
            Action onDuplicateLast = null)
        {
            // The set sub-menu and its separator appear only when at least one set is given.
            if (packetSets.Length > 0)
            {
                var setMenu = menu.AddItem("Available Packet Sets");
                foreach (var set in packetSets)
                    setMenu.AddItem(set.Code + ": " + set.Description, null, () => onSet(set));
                menu.AddSeparator();
            }

            if (onDuplicateLast != null)
            {
                menu.AddItem("Duplicate Last Item", null, onDuplicateLast);
                menu.AddSeparator();
            }

            foreach (CoreRow row in templateGroups.Rows)
            {
                var group = row.ToObject<ManufacturingTemplateGroup>();
                menu.AddItem(group.Code + ": " + group.Description, null, () => onGroup(group));
            }

            menu.AddSeparator();
            // A null group is handled by CreateIndividual as a packet with no template group and
            // with no template copied.
            menu.AddItem("Miscellaneous Item", null, () => onGroup(null));
        }

        // Builds the packet rows for one setout from its packet-set items. Serial numbers account for
        // both the packets already on the setout and those generated so far in this batch, so multi-set
        // operations (selected setouts / replace) never share a serial with an existing packet.
        public static List<ManufacturingPacket> BuildPackets(Setout setout, IEnumerable<ManufacturingPacketSetItem> items,
            IEnumerable<ManufacturingPacket> existing)
        {
            var created = new List<ManufacturingPacket>();
            // The caller's sequence is copied once here, so the serial checks below do not
            // re-enumerate it.
            var allPackets = existing.ToList();

            foreach (var item in OrderItems(items))
            {
                var packet = new ManufacturingPacket
                {
                    Title = item.Title,
                    Quantity = item.Quantity,
                    BarcodeQty = item.BarcodeQty,
                    Location = item.Location,
                    WaterMark = !item.WaterMark.IsNullOrWhiteSpace() ? item.WaterMark : item.TemplateGroup.Watermark,
                };
                
                packet.Setout.CopyFrom(setout);

                packet.TemplateGroup.ID = item.TemplateGroup.ID;
                packet.TemplateGroup.Synchronise(item.TemplateGroup);
                packet.ManufacturingTemplate.ID = item.ManufacturingTemplate.ID;
                packet.ManufacturingTemplate.Synchronise(item.ManufacturingTemplate);

                // Including created means items with the same group code number on in sequence.
                // With no existing packets, two "GA" items become "-GA-001" and "-GA-002".
                packet.Serial = GenerateSerialNumber(setout, item.TemplateGroup.Code, allPackets.Concat(created));
                created.Add(packet);
            }

            return created;
        }

        // Create packets for the given setouts from an explicit set of packet sets. Loads all
        // items/packets up front and saves the combined batch once. Returns the number of packets
        // created. When replace is true, the editable packets on the selected setouts are deleted
        // before the packets are created; issued packets (Issued is set) are never replaced.
        public static int CreateFromSets(IList<Setout> setouts, Guid[] setIDs, bool replace)
        {
            // Returning here avoids sending a query with an empty list.
            if (setIDs.Length == 0 || setouts.Count == 0)
                return 0;
            // Despite its name, this array holds setout IDs and is used to find the packets
            // already on those setouts.
            var setIDs_ = setouts.Select(x => x.ID).ToArray();

            // Set items and existing packets come back in one round trip. Only the serial, setout
            // and Issued columns are needed from packets, for serial checks and the replace
            // decision.
            var queryResults = Client.QueryMultiple(
                new KeyedQueryDef<ManufacturingPacketSetItem>(new Filter<ManufacturingPacketSetItem>(x => x.Set.ID).InList(setIDs), SetItemColumns()),
                new KeyedQueryDef<ManufacturingPacket>(new Filter<ManufacturingPacket>(x => x.Setout.ID).InList(setIDs_),
                    Columns.None<ManufacturingPacket>().Add(x => x.ID).Add(x => x.Serial).Add(x => x.Setout.ID).Add(x => x.Issued)));

            var items = queryResults.GetObjects<ManufacturingPacketSetItem>().ToArray();
            var existingPackets = queryResults.GetObjects<ManufacturingPacket>().ToList();
            // Distinct set codes joined with ", ", for example "A, B", used in the delete and save
            // audit notes.
            var setName = string.Join(", ", items.Select(x => x.Set.Code).Distinct());

            if (replace)
            {
                var editable = existingPackets.Where(x => x.Issued.IsEmpty()).ToArray();
                if (editable.Any())
                    Client.Delete(editable, "Replaced by packet set(s) " + setName);
                // Only issued packets stay in the list, so their serials stay reserved and the
                // serials of deleted packets can be reused.
                existingPackets = existingPackets.Where(x => !x.Issued.IsEmpty()).ToList();
            }

            var bySetout = existingPackets.ToLookup(x => x.Setout.ID);
            // Every setout receives every item from all the chosen sets. A setout with no existing
            // packets gets an empty lookup group rather than a missing key.
            var packets = setouts.SelectMany(s => BuildPackets(s, items, bySetout[s.ID])).ToList();

            // With no items found, nothing is saved and no stages are created.
            if (packets.Count == 0)
                return 0;

            Client.Save(packets, "Created from packet set(s) " + setName);
            // Stages are saved after the packets because SaveStages reads each packet's ID.
            SaveStages(packets, "Created from packet set(s) " + setName);

            return packets.Count;
        }

        /// <summary>
        /// Adds exactly one packet per setout entry, copying title, ITP, location and watermark
        /// from a recent packet on that setout, and copying its treatments as well.
        /// </summary>
        public static int CreateIndividual(IList<Setout> setouts, ManufacturingTemplateGroup group)
        {
            if (setouts.Count == 0)
                return 0;

            // The columns are the fields copied onto the new packet plus those used to match the
            // template group. Packets are grouped by setout so each setout is looked up once.
            var setoutPackets = Client
                .Query<ManufacturingPacket>(
                    new Filter<ManufacturingPacket>(x => x.Setout.ID).InList(setouts.Select(x => x.ID).ToArray()),
                    Columns.None<ManufacturingPacket>()
                        .Add(x => x.ID)
                        .Add(x => x.Serial)
                        .Add(x => x.Setout.ID)
                        .Add(x => x.Title)
                        .Add(x => x.Location)
                        .Add(x => x.WaterMark)
                        .Add(x => x.ITP.ID)
                        .Add(x => x.TemplateGroup.ID)
                        .Add(x => x.ManufacturingTemplate.ID)
                        .Add(x => x.ManufacturingTemplate.Code))
                .ToObjects<ManufacturingPacket>()
                .ToLookup(x => x.Setout.ID);

            var packets = new List<(ManufacturingPacket swms, ManufacturingPacket copy)>();
            foreach (var setout in setouts)
            {
                var existingPackets = setoutPackets[setout.ID].ToList();
                // Copy from last packet with same ITPGroup, or if none, just the last packet
                var lastPacket = group != null ? existingPackets.LastOrDefault(x => x.TemplateGroup.ID == group.ID) : null;

                // The fallback applies whether or not a group was passed, so a Miscellaneous
                // packet also copies from the setout's last packet.
                lastPacket ??= existingPackets.LastOrDefault();

                var newPacket = new ManufacturingPacket();

                if (lastPacket != null)
                {
                    // The template is copied only when the source packet is in the requested
                    // group. With a null group the comparison with a null Guid is false, so no
                    // template is copied and SaveStages adds no stages for that packet.
                    if (lastPacket.TemplateGroup.ID == group?.ID)
                    {
                        newPacket.ManufacturingTemplate.ID = lastPacket.ManufacturingTemplate.ID;
                        newPacket.ManufacturingTemplate.Synchronise(lastPacket.ManufacturingTemplate);
                    }
                    newPacket.Title = lastPacket.Title;
                    newPacket.ITP.ID = lastPacket.ITP.ID;
                    newPacket.Location = lastPacket.Location;
                    newPacket.WaterMark = lastPacket.WaterMark;
                }

                if (group != null)
                {
                    newPacket.TemplateGroup.ID = group.ID;
                    newPacket.TemplateGroup.Synchronise(group);
                }

                newPacket.Setout.CopyFrom(setout);
                // Packets already built in this batch for the same setout are counted, which
                // matters only when a setout appears in the list more than once.
                newPacket.Serial = GenerateSerialNumber(setout, group?.Code,
                    existingPackets.Concat(packets.Where(x => x.swms.Setout.ID == setout.ID).Select(x => x.swms)));

                // The source packet is kept with the new one so its treatments can be copied after
                // the save.
                packets.Add((newPacket, lastPacket));
            }

            var newPackets = packets.Select(x => x.swms).ToList();

            Client.Save(newPackets, "Created from Staging Panel");

            // Copy the treatments of the source packets onto the new packets.
            var itpCopiedPackets = packets.Where(x => x.copy != null).ToArray();
            // The source packet IDs are deduplicated so their treatments are fetched in a single
            // query.
            var copiedPacketIDs = itpCopiedPackets.Select(x => x.copy.ID).Distinct().ToArray();

            if (copiedPacketIDs.Length > 0)
            {
                var treatmentsByPacket = Client.Query<ManufacturingTreatment>(
                        new Filter<ManufacturingTreatment>(x => x.Packet.ID).InList(copiedPacketIDs),
                        new Columns<ManufacturingTreatment>(ColumnTypeFlags.All))
                    .ToObjects<ManufacturingTreatment>()
                    .ToLookup(x => x.Packet.ID);

                var newTreatments = new List<ManufacturingTreatment>();

                foreach (var (newPacket, copy) in itpCopiedPackets)
                {
                    var existingTreatments = treatmentsByPacket[copy.ID];

                    foreach (var treatment in existingTreatments)
                    {
                        var newTreatment = treatment.Clone();
                        // Clearing the ID detaches the clone from the source treatment's record,
                        // and it is then re-pointed at the new packet.
                        newTreatment.ID = Guid.Empty;
                        // This runs after the packets were saved, so it reads the new packet's ID
                        // after that save.
                        newTreatment.Packet.ID = newPacket.ID;
                        newTreatments.Add(newTreatment);
                    }
                }

                if (newTreatments.Any())
                    Client.Save(newTreatments, "Created from Staging Panel");
            }

            SaveStages(newPackets, "Created from Staging Panel");

            return newPackets.Count;
        }

        // Create the stages for newly created packets from the stages of their manufacturing templates.
        private static void SaveStages(List<ManufacturingPacket> packets, string auditNote)
        {
            // Packets without a template (Guid.Empty) are skipped. If none have one, no query is
            // made.
            var templateIDs = packets.Select(x => x.ManufacturingTemplate.ID).Where(x => x != Guid.Empty).Distinct().ToArray();
            if (templateIDs.Length == 0)
                return;

            var templateStages = Client.Query<ManufacturingTemplateStage>(
                    new Filter<ManufacturingTemplateStage>(x => x.Template.ID).InList(templateIDs),
                    IManufacturingPacketGeneratorExtensions.GetPacketGeneratorRequiredColumns<ManufacturingTemplateStage>()
                        .Add(x => x.Template.ID))
                .ToObjects<ManufacturingTemplateStage>()
                .ToLookup(x => x.Template.ID);

            var stages = new List<ManufacturingPacketStage>();
            foreach (var packet in packets)
            {
                // Packets sharing a template each get their own copy of every stage of that
                // template.
                foreach (var templateStage in templateStages[packet.ManufacturingTemplate.ID])
                {
                    var packetStage = templateStage.CreateManufacturingPacketStage();
                    // Each stage points at its packet's ID, so the packets must already be saved
                    // before this runs.
                    packetStage.Parent.ID = packet.ID;
                    stages.Add(packetStage);
                }
            }

            if (stages.Any())
                Client.Save(stages, auditNote);
        }
    }
}
