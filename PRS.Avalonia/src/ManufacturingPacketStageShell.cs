/*
 * Exposes a packet stage as read-only values for station, sequence, start and completion times,
 * percentage complete and the linked section's name, each mapped to a stage column in
 * ConfigureColumns.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class ManufacturingPacketStageShell : Shell<ManufacturingPacketStageModel, ManufacturingPacketStage>
{
    public int Station => Get<int>();

    public long Sequence => Get<long>();

    public DateTime Started => Get<DateTime>();

    public DateTime Completed => Get<DateTime>();

    public double PercentageComplete => Get<double>();
    /// <summary>
    /// Read from the linked ManufacturingSection's Name column, not from a field on the stage
    /// itself.
    /// </summary>
    public string ManufacturingSectionLinkName => Get<string>();

    protected override void ConfigureColumns(ShellColumns<ManufacturingPacketStageModel, ManufacturingPacketStage> columns)
    {
        columns
            .Map(nameof(Sequence), x => x.Sequence)
            .Map(nameof(Station), x => x.Station)
            .Map(nameof(Started), x => x.Started)
            .Map(nameof(Completed), x => x.Completed)
            .Map(nameof(PercentageComplete), x => x.PercentageComplete)
            .Map(nameof(ManufacturingSectionLinkName), x => x.ManufacturingSection.Name)
            ;
    }
}
