/*
 * A BinaryWriter that also carries the format settings, so serializing code can write the layout
 * of the chosen version.
 */
using System.IO;

namespace ObmeLor.Core
{
    public class CoreBinaryWriter : BinaryWriter
    {
        public BinarySerializationSettings Settings { get; set; }
        
        public CoreBinaryWriter(Stream stream, BinarySerializationSettings settings) : base(stream)
        {
            Settings = settings;
        }
    }
}
