/*
 * A BinaryReader that also carries the format settings, so deserializing code can branch on the
 * version it is reading.
 */
using System.IO;

namespace ObmeLor.Core
{
    public class CoreBinaryReader : BinaryReader
    {
        public BinarySerializationSettings Settings { get; set; }
        
        public CoreBinaryReader(Stream stream, BinarySerializationSettings settings) : base(stream)
        {
            Settings = settings;
        }
    }
}
