/*
 * A data grid that lists the manufacturing packet components of the single packet held in `Packet`
 * and lets the user edit them. `Reload` adds a filter for that packet's ID. Editing, adding,
 * deleting, multi-select and drop are turned on only when that packet has been saved and the grid
 * is not `ReadOnly`. Changing `ReadOnly` or `IsEnabled` reruns `Reconfigure` so the options take
 * effect. Components dropped on the grid are moved onto this packet and saved, and the "Update
 * Templates" button adds template-group product mappings that are missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

public class StagingManufacturingPacketComponentGrid :
    DynamicDataGrid<ManufacturingPacketComponent>, ISpecificGrid
{
    private bool _readOnly;
    private Button UpdateButton;

    public ManufacturingPacket Packet { get; set; } = new ManufacturingPacket();

    public bool ReadOnly
    {
        get => _readOnly;
        set
        {
            _readOnly = value;
            // Options depend on `ReadOnly`, so the grid is reconfigured on every assignment, even
            // when the value has not changed.
            Reconfigure();
        }
    }

    public StagingManufacturingPacketComponentGrid()
    {
        IsEnabledChanged += (_, args) => { Reconfigure(); };
        HiddenColumns.Add(x => x.Product.Code);
        HiddenColumns.Add(x => x.Packet.ID);
        HiddenColumns.Add(x => x.Product.ID);
        UpdateButton = AddEditButton("Update Templates", Lucide.save, UpdateTemplateGroups);
        // Starts disabled; `SelectItems` enables it once at least one row is selected.
        UpdateButton.IsEnabled = false;
    }

    private bool UpdateTemplateGroups(Button button, CoreRow[] rows)
    {
        if (rows == null || !rows.Any())
            return false;
        // Product IDs are deduplicated, so a product that appears on several components gives only
        // one mapping.
        var productids = ExtractValues<Guid>(x => x.Product.ID).Distinct().ToArray();
        if (!productids.Any())
            return false;

        Progress.ShowModal("Checking Mappings", (IProgress<string> progress) =>
        {
            var products = new List<ManufacturingTemplateGroupProducts>();
            // Loads only the product IDs already mapped to the packet's template group, and only
            // for the products in question.
            var keys = Client.Query<ManufacturingTemplateGroupProducts>(
                    Filter<ManufacturingTemplateGroupProducts>
                        .Where(x => x.TemplateGroup.ID).IsEqualTo(Packet.TemplateGroup.ID)
                        .And(x => x.Product.ID).InList(productids),
                    Columns.None<ManufacturingTemplateGroupProducts>().Add(x => x.Product.ID))
                .Rows
                .Select(r => r.Get<ManufacturingTemplateGroupProducts, Guid>(c => c.Product.ID))
                .ToArray();
            // For example, with products A, B and C where only B is already mapped, pairs for A
            // and C are created and saved.
            foreach (var product in productids)
            {
                if (!keys.Contains(product))
                {
                    var pair = new ManufacturingTemplateGroupProducts();
                    pair.TemplateGroup.ID = Packet.TemplateGroup.ID;
                    pair.Product.ID = product;
                    products.Add(pair);
                }
            }

            progress.Report("Saving Mappings");
            if (products.Any())
                Client.Save(products, "Updated from Staging Packet Grid");
        });


        // This returns false on every path, including after mappings have been saved.
        return false;
    }

    protected override void SelectItems(CoreRow[]? rows)
    {
        base.SelectItems(rows);
        // A null or empty selection disables the update button.
        UpdateButton.IsEnabled = rows?.Any() ?? false;
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.Clear();
        options.SelectColumns = true;
        // An empty `Packet.ID` means the packet is unsaved, and `CreateItem` would link new rows
        // to an empty packet ID.
        if (Packet.ID != Guid.Empty && !ReadOnly)
        {
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
            options.MultiSelect = true;
            options.DragTarget = true;
        }
    }

    protected override void Reload(Filters<ManufacturingPacketComponent> criteria,
        Columns<ManufacturingPacketComponent> columns,
        ref SortOrder<ManufacturingPacketComponent> sort, CancellationToken token,
        Action<CoreTable, Exception?>? action)
    {
        // For an unsaved packet, the filter matches `ID` against `Guid.Empty`, so the grid shows
        // no rows instead of every component.
        if (Packet.ID == Guid.Empty)
            criteria.Add(
                Filter<ManufacturingPacketComponent>.Where(x => x.ID)
                    .IsEqualTo(Guid.Empty));
        else
            criteria.Add(
                Filter<ManufacturingPacketComponent>.Where(x => x.Packet.ID).IsEqualTo(Packet.ID));

        base.Reload(criteria, columns, ref sort, token, action);
    }

    protected override void OnDragEnd(Type entity, CoreTable table, DragEventArgs e)
    {
        base.OnDragEnd(entity, table, e);
        // Drops of other entity types are handled only by the base class.
        if (entity == typeof(ManufacturingPacketComponent))
        {
            var items = table.ToList<ManufacturingPacketComponent>();
            foreach (var item in items)
                item.Packet.ID = Packet.ID;
            // The dropped components are moved onto this packet, saved, then `DoChanged` is raised
            // and the grid refreshed so they appear. `Move` tells the drag source that the items
            // left it.
            SaveItems(items);
            DoChanged();
            Refresh(false, true);
            e.Effects = DragDropEffects.Move;
        }
    }

    public override ManufacturingPacketComponent CreateItem()
    {
        var item = base.CreateItem();
        // New rows are linked to the current packet so they pass the filter in `Reload`.
        item.Packet.ID = Packet.ID;

        return item;
    }
}
