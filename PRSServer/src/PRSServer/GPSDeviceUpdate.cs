/*
 * Holds one queued location with its audit text, in the binary form each queue file holds. Write
 * and read orders must match, and a null AuditTrail reads back as an empty string.
 */
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRSServer
{

    public class GPSDeviceUpdate : ISerializeBinary
    {

        public string? AuditTrail { get; set; }
        public GPSTrackerLocation? Location { get; set; }

        public void SerializeBinary(CoreBinaryWriter writer)
        {
            writer.Write(AuditTrail ?? "");
            SerializationUtils.WriteObject(writer, Location);
        }

        public void DeserializeBinary(CoreBinaryReader reader)
        {
            AuditTrail = reader.ReadString();
            Location = SerializationUtils.ReadObject<GPSTrackerLocation>(reader);
        }

    }

}
