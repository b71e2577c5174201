/*
 * Defines how ManufacturingPacket records are offered for lookup: which columns load, which rows
 * qualify, and their order.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ManufacturingPacketLookups : EntityLookup<ManufacturingPacket>
{
    public override Columns<ManufacturingPacket> DefineColumns()
    {
        return Columns.None<ManufacturingPacket>()
            .Add(
                x => x.ID,
                x => x.ManufacturingTemplate.Code,
                x => x.Setout.Description,
                x => x.Title
            );
    }

    public override Filter<ManufacturingPacket> DefineFilter()
    {
        // Keeps only records whose Archived is DateTime.MinValue and whose Approved is not null.
        return Filter<ManufacturingPacket>.Where(x => x.Archived).IsEqualTo(DateTime.MinValue)
            .And(x => x.Approved).IsNotEqualTo(null);
    }

    public override SortOrder<ManufacturingPacket> DefineSortOrder()
    {
        // Rows are sorted by Serial.
        return new SortOrder<ManufacturingPacket>(x => x.Serial);
    }
}
