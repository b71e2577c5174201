/*
 * Data model over manufacturing packets, named "Ready To Go", whose rows come from the filter
 * passed to its constructor.
 */
#nullable enable

namespace PrivaTor;


using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

internal class ReadyToGoDataModel : BaseDataModel<ManufacturingPacket>
{
    public ReadyToGoDataModel(Filter<ManufacturingPacket> filter) : base(filter)
    {
    }

    public override string Name => "Ready To Go";
}
