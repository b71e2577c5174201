/*
 * Describes a window of rows by range type, offset and limit, with factories for an unlimited, a
 * database-limited and a paged range. The binary layout is a byte type, then an Int32 offset and
 * an Int32 limit. Next moves this instance forward in place.
 */
using System;
using System.Linq;

namespace ObmeLor.Core
{
    public class CoreRange : ISerializeBinary
    {
        /// <summary>
        /// Each read of All returns a new instance, so advancing one with Next does not change
        /// later reads.
        /// </summary>
        public static CoreRange All => new CoreRange() { Type = CoreRangeType.Database, Offset = 0, Limit = int.MaxValue };

        public static CoreRange Database(int limit) => new CoreRange() { Type = CoreRangeType.Database, Offset = 0, Limit = limit };
        public static CoreRange Paged(int pagesize) => new CoreRange() { Type = CoreRangeType.Paged, Offset = 0, Limit = pagesize };

        /// <summary>
        /// The next page, does not wrap around.
        /// </summary>
        /// <returns></returns>
        public CoreRange Next()
        {
            // The sum is taken in long and clamped: an offset of 2147483600 plus a limit of 100
            // gives 2147483647 instead of wrapping.
            Offset = (int)Math.Min(int.MaxValue, (long)Offset + (long)Limit);
            return this;
        }

        public CoreRangeType Type { get; set; }

        public int Offset { get; set; }

        public int Limit { get; set; }

        public void SerializeBinary(CoreBinaryWriter writer)
        {
            writer.Write((byte)Type);
            writer.Write(Offset);
            writer.Write(Limit);
        }

        public void DeserializeBinary(CoreBinaryReader reader)
        {
            // Fields are read in the same order SerializeBinary writes them, with the type stored
            // as a single byte.
            Type = (CoreRangeType)reader.ReadByte();
            Offset = reader.ReadInt32();
            Limit = reader.ReadInt32();
        }
    }
}
