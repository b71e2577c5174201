/*
 * Data model over ManufacturingPacket records, named "Manufacturing Packets", adding no tables
 * beyond the base class's.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ManufacturingPacketDataModel : BaseDataModel<ManufacturingPacket>
{
    public ManufacturingPacketDataModel(Filter<ManufacturingPacket> filter) : base(filter) { }
    public override string Name => "Manufacturing Packets";
}
