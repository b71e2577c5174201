/*
 * Frames socket messages as a one-byte type tag followed by a payload for that type. ByteWriter
 * appends bytes to a stream, and ByteReader walks a byte array with a moving index. Each concrete
 * message writes its payload through the protected Write and parses it through its static
 * ReadMessage. SocketMessage.ReadMessage chooses between these parsers by the tag byte.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ObmeLor.WebSocket.Shared
{
    /// <summary>
    /// Cursor over a byte array: each read advances Index past what it consumed, so reads must
    /// follow the order in which the fields were written.
    /// </summary>
    public class ByteReader
    {
        public byte[] Data;
        public int Index;

        public ByteReader(byte[] data)
        {
            Data = data;
            Index = 0;
        }

        public Guid ReadGuid()
        {
            // Throws when fewer than 16 bytes remain; this span constructor reads the byte layout
            // that Guid.ToByteArray produces in WriteGuid.
            var result = new Guid(new ReadOnlySpan<byte>(Data, Index, 16));
            Index += 16;
            return result;
        }

        public string ReadUTF8String()
        {
            // Scans to the next zero byte or to the end of the data, then moves Index one past the
            // terminator. For example, bytes "Hi\0" at Index 0 yield "Hi" and leave Index at 3.
            int end = Index;
            while(end < Data.Length && Data[end] != 0) end++;
            string result = Encoding.UTF8.GetString(Data, Index, end - Index);
            Index = end + 1;
            return result;
        }

        public byte ReadByte()
        {
            return Data[Index++];
        }

        public ByteReader Skip(int count)
        {
            Index += count;
            return this;
        }
    }

    public class ByteWriter
    {
        Stream Stream;

        public ByteWriter(Stream stream)
        {
            this.Stream = stream;
        }

        public ByteWriter WriteByte(byte b)
        {
            this.Stream.WriteByte(b);
            return this;
        }

        public ByteWriter WriteGuid(Guid guid)
        {
            Stream.Write(new ReadOnlySpan<byte>(guid.ToByteArray()));
            return this;
        }

        /// <summary>
        /// A zero byte follows each string so ReadUTF8String can find where it ends.
        /// </summary>
        public ByteWriter WriteUTF8String(string str)
        {
            Stream.Write(new ReadOnlySpan<byte>(Encoding.UTF8.GetBytes(str)));
            Stream.WriteByte(0);
            return this;
        }
    }

    public abstract class SocketMessage
    {

        public enum MessageType
        {
            Initial = 0,
            Push = 1,
        }

        public abstract MessageType Type { get; }

        protected abstract void Write(ByteWriter writer);

        public void Write(Stream stream)
        {
            // The tag goes first so ReadMessage can pick a parser before it reads the payload.
            var writer = new ByteWriter(stream).WriteByte((byte)Type);
            Write(writer);
        }

        /// <summary>
        /// For example, an InitialMessage comes to 18 bytes: the tag, a 16-byte GUID and the
        /// platform byte.
        /// </summary>
        public byte[] WriteToBytes()
        {
            using (var mem = new MemoryStream())
            {
                this.Write(mem);
                return mem.ToArray();
            }
        }

        /// <summary>
        /// Returns null for an unknown tag, and also when parsing throws, as happens with an empty
        /// array or truncated data.
        /// </summary>
        public static SocketMessage? ReadMessage(byte[] data)
        {
            try
            {
                var messageType = (MessageType)data[0];
                // Skip(1) steps over the tag, which has already been read from data[0].
                var reader = new ByteReader(data).Skip(1);

                switch (messageType)
                {
                    case MessageType.Initial:
                        return InitialMessage.ReadMessage(reader);
                    case MessageType.Push:
                        return PushMessage.ReadMessage(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }

            return null;
        }
    }

    public class InitialMessage : SocketMessage
    {
        public override MessageType Type => MessageType.Initial;

        public Guid SessionID { get; set; }
        public Platform Platform { get; set; }

        public InitialMessage(Guid sessionID, Platform platform)
        {
            this.SessionID = sessionID;
            this.Platform = platform;
        }

        protected override void Write(ByteWriter writer)
        {
            // Platform is narrowed to a single byte, and ReadMessage reads it back with ReadByte.
            writer.WriteGuid(SessionID).WriteByte((byte)Platform);
                
        }

        public static InitialMessage ReadMessage(ByteReader data)
        {

            var guid = data.ReadGuid();
            var platform = (Platform)data.ReadByte();
            return new InitialMessage(guid, platform);
        }
    }

    public class PushMessage: SocketMessage
    {
        public override MessageType Type => MessageType.Push;

        public string EntityType;
        public string EntityData;

        private PushMessage(string entityType, string entityData)
        {
            this.EntityType = entityType;
            this.EntityData = entityData;
        }

        protected override void Write(ByteWriter writer)
        {
            // The entity name is written first and the data second; ReadMessage reads them in this
            // same order.
            writer.WriteUTF8String(EntityType);
            writer.WriteUTF8String(EntityData);
        }

        public static PushMessage ReadMessage(ByteReader reader)
        {
            var entityType = reader.ReadUTF8String();
            var entityData = reader.ReadUTF8String();

            return new PushMessage(entityType, entityData);
        }

        /// <summary>
        /// Takes the entity name from the static type TPush, which may differ from the run-time
        /// type of push.
        /// </summary>
        public static PushMessage Push<TPush>(TPush push)
            where TPush : BaseObject
            => new PushMessage(CoreUtils.EntityName(typeof(TPush)), Serialization.Serialize(push, false));

        /// <summary>
        /// Does the same as the generic overload, except that the entity type is given at run time.
        /// </summary>
        public static PushMessage Push(Type TPush, Object push)
           => new PushMessage(CoreUtils.EntityName(TPush), Serialization.Serialize(push, false));
    }
}
