/*
 * Decodes a downlink-acknowledgement message. It reads an acceptance flag from the high nibble of
 * byte 0, firmware numbers from bytes 2 and 3, and up to eight data bytes after them.
 */
using System.Collections.Generic;

namespace Selnoto.Classes
{
    public class SigfoxDownlinkAcknowledgement : SigfoxBase
    {
        public SigfoxDownlinkAcknowledgement(byte[] buffer) : base(buffer)
        {
        }

        public bool DownlinkAccepted { get; private set; }
        public byte FirmwareMajor { get; private set; }
        public byte FirmwareMinor { get; private set; }
        public int[] DownlinkData { get; private set; }

        protected override SigfoxType ValidType()
        {
            return SigfoxType.DownloadAcknowledgement;
        }

        /// <summary>
        /// Needs at least four bytes, because bytes 2 and 3 are always read.
        /// </summary>
        protected override void Parse(byte[] buffer)
        {
            var status = buffer[0] & 0xF0;
            DownlinkAccepted = (status & 0x10) > 0;
            FirmwareMajor = buffer[2];
            FirmwareMinor = buffer[3];
            var dataIntXs = new List<int>();
            // Stops at eight values or at the end of the buffer. A 12-byte buffer gives eight
            // values, a 10-byte buffer gives six, and a 4-byte buffer gives an empty array.
            for (var a = 0; a < 8 && a + 4 < buffer.Length; a++)
            {
                dataIntXs.Add(buffer[a + 4]);
            }
            DownlinkData = dataIntXs.ToArray();
        }
    }
}
