/*
 * Converts a hex string into bytes and picks the message class from the low nibble of the first
 * byte.
 */
using System;

namespace Selnoto.Classes
{
    public static class SigfoxFactory
    {
        public static SigfoxBase Parse(string data)
        {
            var buffer = SigfoxBase.hex2Bytes(data);
            // Example: a first byte of 0x11 gives type 1, a statistics record; 0x13 gives 3, which
            // throws.
            var recordType = buffer[0] & 0x0F;
            switch (recordType)
            {
                case 0:
                    return new SigfoxLocation(buffer);
                case 1:
                    return new SigfoxDeviceStatistics(buffer);
                case 2:
                    return new SigfoxDownlinkAcknowledgement(buffer);
                default:
                    throw new Exception($"Invalid Record Type: {recordType}");
            }
        }
    }
}
