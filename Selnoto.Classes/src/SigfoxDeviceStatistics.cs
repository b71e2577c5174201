/*
 * Decodes a device-statistics message into ten counters. The fields come from fixed byte
 * positions: most through the base helper ParseLittleEndianInt16Bits, with byte 3 and byte 11 read
 * directly.
 */
namespace Selnoto.Classes
{
    public class SigfoxDeviceStatistics : SigfoxBase
    {
        public SigfoxDeviceStatistics(byte[] buffer) : base(buffer)
        {
        }

        /// <summary>
        /// Every counter keeps its default of 0 unless Parse decodes a record of the matching type.
        /// </summary>
        public int UptimeWeeks { get; private set; }
        public int TxCountRaw { get; private set; }
        public byte RxCountRaw { get; private set; }
        public int TripCountRaw { get; private set; }
        public int GpsSuccessRaw { get; private set; }
        public int GpsFailuresRaw { get; private set; }
        public int AverageFixTime { get; private set; }
        public int AverageFailTime { get; private set; }
        public int AverageFreshenTime { get; private set; }
        public int WakeupsPerTrip { get; private set; }

        /// <summary>
        /// A null buffer returns early and leaves all ten counters at 0.
        /// </summary>
        protected override void Parse(byte[] buffer)
        {
            if (buffer == null)
                return;
            // Only payloads whose low nibble of byte 0 is 1 are decoded; anything else leaves
            // every counter at zero.
            if ((buffer[0] & 0x0F) == 1) {
                // Each call passes a byte position followed by two bit arguments. The byte
                // positions rise in order from 0 to 10.
                UptimeWeeks = ParseLittleEndianInt16Bits(buffer, 0, 4, 9);
                TxCountRaw = ParseLittleEndianInt16Bits(buffer, 1, 5, 11);
                // The whole of byte 3 is taken as is, so RxCountRaw ranges from 0 to 255.
                RxCountRaw = buffer[3];
                TripCountRaw = ParseLittleEndianInt16Bits(buffer, 4, 0, 13);
                GpsSuccessRaw = ParseLittleEndianInt16Bits(buffer, 5, 5, 10);
                GpsFailuresRaw = ParseLittleEndianInt16Bits(buffer, 6, 7, 8);
                AverageFixTime = ParseLittleEndianInt16Bits(buffer, 7, 7, 9);
                AverageFailTime = ParseLittleEndianInt16Bits(buffer, 9, 0, 9);
                AverageFreshenTime = ParseLittleEndianInt16Bits(buffer, 10, 1, 8);
                // Drops the lowest bit of byte 11; for example, 0x0B (11) gives 5.
                WakeupsPerTrip = buffer[11] >> 1;
            }
        }

        protected override SigfoxType ValidType()
        {
            return SigfoxType.DeviceStats;
        }
    }
}
