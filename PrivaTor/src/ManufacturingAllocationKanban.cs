/*
 * Extends the manufacturing kanban with a settable packet and packet stage, adding no logic.
 */
using Selnoto.Classes;

namespace PrivaTor
{
    public class ManufacturingAllocationKanban : ManufacturingKanban
    {
        public ManufacturingPacket Packet { get; set; }
        public ManufacturingPacketStage Stage { get; set; }
        /// <summary>
        /// Assigns nothing itself; Packet and Stage keep their defaults until set.
        /// </summary>
        public ManufacturingAllocationKanban()
        {
        }
    }
}
