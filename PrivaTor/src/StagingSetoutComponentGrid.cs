/*
 * A read-only grid of the ManufacturingPacketComponent rows for one Setout, ordered by Sequence.
 * Assigning Setout reconfigures the grid and reloads it, and Reload adds the Setout and Packet
 * filters. Rows cannot be added, edited or deleted. They can only be split through an action
 * column or dragged out when a Setout is set. Splitting saves the split row, a new row and every
 * later row, renumbered by sequence, in one batch.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;

using PRS.Shared;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

public class StagingSetoutComponentGrid : DynamicDataGrid<ManufacturingPacketComponent>
{


    private Setout? _stagingSetout;
    public Setout? Setout
    {
        get => _stagingSetout;
        set
        {
            // Assigning the same Setout again skips the reconfigure and the reload.
            if (_stagingSetout == value) return;
            _stagingSetout = value;
            // DoReconfigure reads Setout to decide DragSource, so options are rebuilt before the
            // rows reload.
            Reconfigure();
            Refresh(false, true);
        }
    }


    public StagingSetoutComponentGrid()
    {
        HiddenColumns.Add(x => x.Description);
        HiddenColumns.Add(x => x.Dimensions.Length);
        HiddenColumns.Add(x => x.Dimensions.Width);
        HiddenColumns.Add(x => x.Dimensions.Height);
        HiddenColumns.Add(x => x.Dimensions.Weight);
        HiddenColumns.Add(x => x.Dimensions.Quantity);
        HiddenColumns.Add(x => x.Dimensions.Unit.ID);
        HiddenColumns.Add(x => x.Dimensions.UnitSize);
        HiddenColumns.Add(x => x.Dimensions.Value);
        HiddenColumns.Add(x => x.Quantity);
        HiddenColumns.Add(x => x.Product.ID);
        HiddenColumns.Add(x => x.Sequence);
        HiddenColumns.Add(x => x.Setout.ID);

        ActionColumns.Add(new DynamicImageColumn(Lucide.split, Split));
    }

    private bool Split(CoreRow? row)
    {
        if (row == null) return false;
        var quantity = row.Get<ManufacturingPacketComponent, int>(x => x.Quantity);
        if (quantity <= 1)
        {
            MessageBox.Show($"Cannot split item with quantity {quantity}");
            return false;
        }

        // The default is half, rounded down. Quantity 2 or 3 gives 1, which is always valid, so
        // the loop below saves without prompting.
        int splitAmount = quantity / 2;

        // The prompt is shown only when quantity is above 3. Cancelling it returns false, and an
        // out-of-range entry shows a message and asks again.
        while (quantity <= 3 || NumberEdit.Execute("Please enter how many items to split on.", int.MinValue, int.MaxValue, ref splitAmount))
        {
            if (splitAmount >= 1 && splitAmount < quantity)
            {
                var split = row.ToObject<ManufacturingPacketComponent>();
                var newItem = CreateItem();
                newItem.Setout.ID = split.Setout.ID;
                newItem.Product.ID = split.Product.ID;
                newItem.Dimensions.CopyFrom(split.Dimensions, false);
                // Example: quantity 5 split on 2 leaves 2 on the original row and puts 3 on the
                // new row.
                newItem.Quantity = quantity - splitAmount;
                split.Quantity = splitAmount;

                long newSequenceNumber;

                newItem.Sequence = split.Sequence + 1;
                // With the original at sequence s, the new row takes s+1 and later rows are
                // renumbered from s+3 upward.
                newSequenceNumber = newItem.Sequence + 2;

                var items = new List<ManufacturingPacketComponent>() { split, newItem };

                // The later rows are taken in sequence order, whatever column the grid is sorted by.
                foreach (var laterRow in Data.Rows
                    .Select(r => (Row: r, Sequence: r.Get<ManufacturingPacketComponent, long>(x => x.Sequence)))
                    .Where(r => r.Sequence > split.Sequence || (r.Sequence == split.Sequence && r.Row.Index > row.Index))
                    .OrderBy(r => r.Sequence).ThenBy(r => r.Row.Index))
                {
                    var item = laterRow.Row.ToObject<ManufacturingPacketComponent>();
                    item.Sequence = newSequenceNumber;
                    items.Add(item);
                    newSequenceNumber++;
                }
                // The split row, the new row and the renumbered rows are saved together.
                SaveItems(items);
                return true;
            }

            MessageBox.Show($"Value must be in the range [1,{quantity - 1}]");
        }
        return false;
    }

    public override ManufacturingPacketComponent CreateItem()
    {
        ManufacturingPacketComponent result = base.CreateItem();
        result.Setout.ID = Setout?.ID ?? Guid.Empty;
        // This needs at least one loaded row, because Last() throws on an empty sequence.
        result.Sequence = Data.Rows.Last().Get<ManufacturingPacketComponent, long>(x => x.Sequence) + 1;
        return result;
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.AddRows = false;
        options.EditRows = false;
        options.DeleteRows = false;
        options.HideDatabaseFilters = true;
        options.FilterRows = true;
        options.MultiSelect = true;
        options.SelectColumns = true;

        // Rows can only be dragged out while a Setout is assigned.
        if(Setout is not null) options.DragSource = true;
    }

    protected override DragDropEffects OnRowsDragStart(CoreRow[] rows)
    {
        var result = base.OnRowsDragStart(rows);
        // The grid reloads once a drag starts.
        Refresh(false, true);
        return result;
    }

    protected override void Reload(Filters<ManufacturingPacketComponent> criteria, Columns<ManufacturingPacketComponent> columns, ref SortOrder<ManufacturingPacketComponent>? sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        // Sequence becomes the only sort key, or the tie-breaker after the user's sort.
        if (sort == null) sort = new SortOrder<ManufacturingPacketComponent>(x => x.Sequence);
        else sort.ThenBy(x => x.Sequence);

        if (Setout == null)
            criteria.Add(new Filter<ManufacturingPacketComponent>().None());
        else
        {
            criteria.Add(Filter<ManufacturingPacketComponent>.Where(x => x.Setout.ID).IsEqualTo(Setout.ID));
            criteria.Add(Filter<ManufacturingPacketComponent>.Where(x => x.Packet.ID).IsEqualTo(Guid.Empty));
        }

        base.Reload(criteria, columns, ref sort, token, action);
    }
}
