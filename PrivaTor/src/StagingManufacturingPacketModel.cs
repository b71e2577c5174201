/*
 * Pairs one staging manufacturing packet with its list of stages as a plain, obsolete-marked data
 * holder.
 */
using Selnoto.Classes;

using System;
using System.Collections.Generic;

namespace PrivaTor
{
    [Obsolete]
    public class StagingManufacturingPacketModel
    {
        public StagingManufacturingPacket Packet { get; set; }
        public List<StagingManufacturingPacketStage> Stages { get; set; }
    }
}
