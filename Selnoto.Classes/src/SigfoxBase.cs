/*
 * Base class for decoding binary Sigfox payloads. A subclass names its expected record type and
 * supplies Parse. The constructor checks the record type, then hands the buffer to Parse. Static
 * and protected helpers turn hex text into bytes and read little-endian integers and bit fields
 * from a buffer.
 */
using System;
using System.Collections.Generic;

namespace Selnoto.Classes
{
    public abstract class SigfoxBase
    {
        protected abstract SigfoxType ValidType();
        protected abstract void Parse(byte[] buffer);

        /// <summary>
        /// Returns null for null, empty or whitespace input. Only a lowercase "0x" prefix is
        /// stripped. Characters are read in pairs, so an odd trailing character is dropped, and a
        /// non-hex pair makes Byte.Parse throw. For example, "0x1A2B" gives {0x1A, 0x2B}.
        /// </summary>
        public static byte[] hex2Bytes(string val)
        {
            if (String.IsNullOrWhiteSpace(val))
            {
                return null;
            }
            val = val.Trim();
            if (val.StartsWith("0x"))
            {
                val = val.Substring(2);
            }
            int len = val.Length / 2;
            List<byte> result = new List<byte>();
            for (var i = 0; i < len; i++)
            {
                byte val2 = Byte.Parse(val.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                result.Add(val2);
            }
            return result.ToArray();
        }

        /// <summary>
        /// An empty array throws IndexOutOfRangeException at buffer[0]. Parse runs before the
        /// derived constructor body, so values Parse sets can be overwritten there.
        /// </summary>
        public SigfoxBase(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new Exception("Invalid Payload");
            }
            // Uses the low four bits of the first byte (0 to 15) as the record type. For example,
            // 0x23 gives 3.
            int recordType = buffer[0] & 15;
            if (recordType != (int)this.ValidType())
            {
                throw new Exception(string.Format("Invalid Record Type: {0}", recordType));
            }
            this.Parse(buffer);
        }

        /// <summary>
        /// Private, so every subclass must chain to the buffer constructor and go through its
        /// checks.
        /// </summary>
        private SigfoxBase()
        {
        }

        /// <summary>
        /// Reads four bytes starting at offset, least significant first. For example, 01 02 00 00
        /// gives 513. A top byte of 0x80 or more produces a negative int.
        /// </summary>
        protected int ParseLittleEndianInt32(byte[] buffer, int offset)
        {
            return (buffer[offset + 3] << 24) + (buffer[offset + 2] << 16) + (buffer[offset + 1] << 8) + buffer[offset];
        }

        protected int ParseLittleEndianInt16(byte[] buffer, int offset)
        {
            int i = buffer[offset + 1] << 8;
            byte j = buffer[offset];
            return i + j;
        }

        /// <summary>
        /// Shifts the 16-bit value right by bitOffset, then keeps bitLength low bits. For example,
        /// value 0x00F0 with offset 4 and length 3 gives 0x0F masked by 0x7, which is 7.
        /// </summary>
        protected int ParseLittleEndianInt16Bits(byte[] buffer, int offset, int bitOffset, int bitLength)
        {
            int val = ParseLittleEndianInt16(buffer, offset) >> bitOffset;
            int mask = 0xFFff >> (16 - bitLength);
            return val & mask;
        }
    }
}
