/*
 * A panel that shows the manufacturing packets of one `Setout` as a stack of
 * `StagingManufacturingPacketListItem` children. Setting `Setout` reloads the list with one
 * batched query, and every item receives the shared results. `Changed` is raised when the list is
 * refreshed, when an item is added or deleted, and when an item reports a change. `OnCollapsed`
 * reports whether all items are collapsed. `Add` creates and saves a packet that copies details
 * from an earlier packet, then copies that packet's treatments and creates the new packet's
 * template stages before appending it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace PrivaTor;

public partial class StagingManufacturingPacketList : UserControl
{
    private Setout _setout;

    public event Action<bool> OnCollapsed;
    public event EventHandler Changed;

    /// <summary>
    /// `OfType` skips any child that is not a packet item, whereas `GetPackets` and the collapse
    /// methods use `Cast`, which throws on such a child.
    /// </summary>
    public ManufacturingPacket[] Packets => ManufacturingPacketList.Children
        .OfType<StagingManufacturingPacketListItem>()
        .Select(x => x.Packet).ToArray();

    public Setout Setout
    {
        get => _setout;
        set
        {
            // Assigning the same setout again does not trigger a reload.
            if (_setout == value)
                return;
            _setout = value;
            Refresh();
        }
    }

    public TimeSpan TimeRequired()
    {
        var time = TimeSpan.Zero;
        foreach (var item in ManufacturingPacketList.Children.OfType<StagingManufacturingPacketListItem>())
        {
            time += item.TimeRequired();
        }

        return time;
    }


    public StagingManufacturingPacketList()
    {
        InitializeComponent();
    }

    public void Refresh()
    {
        // A null setout only clears the items, and `OnCollapsed` is not raised in that case.
        if (Setout == null)
        {
            ManufacturingPacketList.Children.Clear();
        }
        else
        {
            // The query runs before the items are cleared, so if it throws the old items stay in
            // place.
            var result = Client.QueryMultiple(StagingManufacturingPacketListItem.GetQueries(Setout));
            ManufacturingPacketList.Children.Clear();
            foreach (var packet in result.GetObjects<ManufacturingPacket>())
                AddItem(packet, result);

            // A refreshed list with no packets reports collapsed as true, because `All` over no
            // items returns true.
            OnCollapsed?.Invoke(Collapsed());
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public IEnumerable<ManufacturingPacket> GetPackets()
    {
        return ManufacturingPacketList.Children
            .Cast<StagingManufacturingPacketListItem>()
            .Select(x => x.Packet);
    }

    private void AddItem(ManufacturingPacket packet, QueryMultipleResults results)
    {
        // The new item starts collapsed if all current items are collapsed; for the first item in
        // an empty list, that is true.
        var item = new StagingManufacturingPacketListItem(packet, results, Collapsed())
        {
            Margin = new Thickness(0, 0, 1, 2.5)
        };

        item.AfterDelete += Item_OnDelete;
        item.OnCollapsed += Item_OnCollapsed;


        item.Changed += (_,  _) => { Changed?.Invoke(this, EventArgs.Empty); };
        ManufacturingPacketList.Children.Add(item);
    }

    private void Item_OnCollapsed(bool collapsed)
    {
        OnCollapsed?.Invoke(Collapsed());
    }

    private void Item_OnDelete(StagingManufacturingPacketListItem obj)
    {
        ManufacturingPacketList.Children.Remove(obj);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public static string GenerateSerialNumber(Setout setout, string groupCode, IEnumerable<ManufacturingPacket> packets)
    {
        return ManufacturingPacketFactory.GenerateSerialNumber(setout, groupCode, packets);
    }


    public void ApproveAll()
    {
        // One packet without a template blocks approval of every packet.
        if (Packets.Any(x => x.ManufacturingTemplate.ID == Guid.Empty))
        {
            MessageBox.Show("Cannot approve manufacturing packets without templates.");
            return;
        }

        // Approval only stamps the packets in memory; nothing is saved here, and listeners receive
        // `Changed`.
        foreach (var packet in Packets)
            packet.Approved = DateTime.Now;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Add(IManufacturingTemplateGroup group)
    {
        if (Setout == null)
        {
            MessageBox.Show("Please select a setout first.");
            return;
        }

        // The source is the last packet of the same template group, otherwise the last packet of
        // any group. For example, with group G, a list of packets from G and H uses the last G
        // packet; with no G packets, it uses whichever packet is last.
        var existing = group != null
            ? GetPackets().LastOrDefault(x => x.TemplateGroup.ID == group.ID)
            : null;
        if (existing == null)
            existing = GetPackets().LastOrDefault();

        var newPacket = new ManufacturingPacket();
        if (existing != null)
        {
            // The template is copied only from a packet in the same group. When `group` is null
            // the comparison with a Guid is false, so no template is copied.
            if (existing.TemplateGroup.ID == group?.ID)
            {
                newPacket.ManufacturingTemplate.ID = existing.ManufacturingTemplate.ID;
                newPacket.ManufacturingTemplate.Synchronise(existing.ManufacturingTemplate);
            }

            newPacket.Title = existing.Title;
            newPacket.ITP.ID = existing.ITP.ID;
            newPacket.ITP.Synchronise(existing.ITP);
            newPacket.Location = existing.Location;
            newPacket.WaterMark = existing.WaterMark;
        }

        if (group != null)
        {
            newPacket.TemplateGroup.ID = group.ID;
            newPacket.TemplateGroup.Synchronise(group);
        }

        newPacket.Setout.CopyFrom(Setout);
        // The serial is worked out from the packets shown before the new one is added.
        newPacket.Serial = GenerateSerialNumber(Setout, group?.Code, GetPackets());
        Client.Save(newPacket, "Created from Staging Panel");

        List<IKeyedQueryDef> queries = new List<IKeyedQueryDef>();
        if (existing != null)
        {
            // Only the editor columns are loaded; clearing the ID below makes the save insert copies
            // rather than move the originals off the existing packet.
            queries.Add(new KeyedQueryDef<ManufacturingTreatment>(
                    Filter<ManufacturingTreatment>.Where(x => x.Packet.ID).IsEqualTo(existing.ID),
                    new Columns<ManufacturingTreatment>(ColumnTypeFlags.EditorColumns)
                ));
        }

        if (newPacket.ManufacturingTemplate.ID != Guid.Empty)
        {
            queries.Add(StagingManufacturingPacketListItem.TemplateStagesQuery(newPacket.ManufacturingTemplate.ID));
        }

        if (queries.Count > 0)
        {
            var data = Client.QueryMultiple(queries);
            if (existing != null)
            {
                var treatments = data.GetObjects<ManufacturingTreatment>().ToList();
                foreach (var treatment in treatments)
                {
                    treatment.ID = Guid.Empty;
                    treatment.Packet.ID = newPacket.ID;
                }

                if (treatments.Count > 0)
                {
                    // Saved only if there are treatments, which skips an empty save call.
                    Client.Save(treatments, "");
                }
            }

            if (newPacket.ManufacturingTemplate.ID != Guid.Empty)
            {
                var stages = data.GetObjects<ManufacturingTemplateStage>();
                StagingManufacturingPacketListItem.SaveStages(newPacket, stages);
            }
        }

        // A null result set is passed because the stages and treatments were saved directly rather
        // than loaded into a shared result.
        AddItem(newPacket, null);


        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Collapse()
    {
        // Setting each item's `Collapsed` may make items raise `OnCollapsed`, which re-reports the
        // overall state.
        foreach (var item in ManufacturingPacketList.Children.Cast<StagingManufacturingPacketListItem>())
        {
            item.Collapsed = true;
        }
    }

    public void Uncollapse()
    {
        foreach (var item in ManufacturingPacketList.Children.Cast<StagingManufacturingPacketListItem>())
        {
            item.Collapsed = false;
        }
    }

    /// <summary>
    /// An empty list counts as collapsed, because `All` returns true with no items.
    /// </summary>
    public bool Collapsed() => ManufacturingPacketList.Children.Cast<StagingManufacturingPacketListItem>()
        .All(x => x.Collapsed);
}
