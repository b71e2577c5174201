/*
 * Carries an optional socket port on the push response by writing a presence flag, then the value
 * only when one is set; deserialization reads these fields in the same order, after the base
 * fields.
 */
using System;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace ObmeLor.WebSocket.Shared
{
    public class PushRequest: Request
    {
        public override RequestMethod GetMethod() => RequestMethod.PushRequest;
    }

    public class PushResponse : Response
    {
        public Int32? SocketPort { get; set; }

        public override void SerializeBinary(CoreBinaryWriter writer)
        {
            base.SerializeBinary(writer);

            // A false flag alone marks "no port", so the reader knows not to expect an Int32 after
            // it.
            if (SocketPort == null)
                writer.Write(false);
            else
            {
                writer.Write(true);
                writer.Write((Int32)SocketPort);
            }
        }

        public override void DeserializeBinary(CoreBinaryReader reader)
        {
            // Base fields come first, matching SerializeBinary, so the flag is read at the same
            // offset it was written.
            base.DeserializeBinary(reader);

            if (reader.ReadBoolean())
            {
                SocketPort = reader.ReadInt32();
            }
            else
                SocketPort = null;
        }

    }
}
