/*
 * Decodes a location message: status flags come from the high nibble of byte 0, fixed-point
 * coordinates from offsets 1 and 5, and bytes 9 to 11 give heading, speed and battery.
 */
namespace Selnoto.Classes
{
    public class SigfoxLocation : SigfoxBase
    {
        public SigfoxLocation(byte[] buffer) : base(buffer)
        {
        }

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public bool InTrip { get; private set; }
        public bool LastFixFailed { get; private set; }
        public int Heading { get; private set; }
        public int Speed { get; private set; }
        public double BatteryLevel { get; private set; }

        protected override SigfoxType ValidType()
        {
            return SigfoxType.Location;
        }

        protected override void Parse(byte[] buffer)
        {
            var status = buffer[0] & 0xF0;
            InTrip = (status & 0x10) > 0;
            LastFixFailed = (status & 0x20) > 0;

            // The raw integer is scaled by 0.0000001, so a raw 515000000 gives 51.5.
            Latitude = (ParseLittleEndianInt32(buffer, 1) * 0.0000001);
            Longitude = (ParseLittleEndianInt32(buffer, 5) * 0.0000001);
            // Doubling makes Heading even, in the range 0 to 510.
            Heading = buffer[9] * 2;
            Speed = buffer[10];
            // The integer product is divided by 1000.0f. For example, 160 gives 4000 / 1000 = 4.0,
            // and the maximum, 255, gives 6.375.
            BatteryLevel = (buffer[11] * 25 / 1000.0f);
        }
    }
}
