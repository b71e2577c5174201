/*
 * Wraps one request or reply that crosses the IPC channel, together with a request ID, a Method
 * tag, a type name and an error code. The static factories give each request a new ID and pass the
 * payload to CreateRequest. That method puts binary-capable objects in BinaryData and serializes
 * everything else to text in Data. The receiver uses GetRequest, or GetResponse for replies, to
 * turn whichever field is filled back into an object. Write and Read define one fixed field order,
 * and the two sides must keep it identical.
 */
using System;
using System.IO;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.IPC
{
    [UsedImplicitly]
    public enum Method
    {
        None,
        Query,
        Save,
        MultiSave,
        Delete,
        MultiDelete,
        QueryMultiple,
        Validate,
        Check2FA,
        Ping,
        Info,
        Push,
        Version,
        ReleaseNotes,
        Installer
    }

    /// <summary>
    /// The mixed-case members are aliases that share the values of the upper-case ones, so the
    /// switch in GetResponse covers them as well.
    /// </summary>
    public enum RequestError
    {
        NONE,
        DISCONNECTED,
        UNKNOWN,
        TIMEOUT,
        Disconnected = DISCONNECTED,
        Timeout = TIMEOUT,
        NoResult = UNKNOWN
    }

    public class IPCMessage : ISerializeBinary, ICoreFormattable
    {
        public Guid RequestID { get; set; }
        public Method Method { get; set; }
        public string Type { get; set; }
        public string Data { get; set; }
        public byte[] BinaryData { get; set; }
        
        /// <summary>
        /// This is a public field rather than a property, and it is serialized as an int after the
        /// payload.
        /// </summary>
        public RequestError ErrorCode;

        public IPCMessage()
        {
            RequestID = Guid.Empty;
            Method = Method.None;
            Type = "";
            Data = "";
            BinaryData = Array.Empty<byte>();
            // A message made with the default constructor starts as UNKNOWN, so GetResponse
            // reports "Unknown Error" unless the code is changed. The private constructors and
            // Read overwrite it.
            ErrorCode = RequestError.UNKNOWN;
        }

        private IPCMessage(Guid requestID, Method method, string type, string data, RequestError error = RequestError.NONE) : this()
        {
            RequestID = requestID;
            Method = method;
            Type = type;
            Data = data;
            BinaryData = Array.Empty<byte>();
            ErrorCode = error;
        }
        
        private IPCMessage(Guid requestID, Method method, string type, byte[] data, RequestError error = RequestError.NONE) : this()
        {
            RequestID = requestID;
            Method = method;
            Type = type;
            BinaryData = data;
            Data = "";
            ErrorCode = error;
        }

        public IPCMessage Respond<TResponse>(TResponse response)
            where TResponse : Response
        {
            
            // The reply keeps this message's RequestID and Type so it can be paired with the
            // request by ID. Its Method is None.
            return CreateRequest(RequestID, Method.None, Type, response);
        }

        /// <summary>
        /// Only one payload field is ever filled. ISerializeBinary objects go to BinaryData and
        /// leave Data as "". Any other object is serialized to text and leaves BinaryData empty.
        /// </summary>
        private static IPCMessage CreateRequest(Guid requestID, Method method, string type, object data)
        {
            switch (data)
            {
                case ISerializeBinary binary:
                {
                    return new (requestID, method, type, binary.WriteBinary(BinarySerializationSettings.Latest), RequestError.NONE);
                }
                default:
                    return new (requestID, method, type, Serialization.Serialize(data, false), RequestError.NONE);
            }
        }

        public TRequest GetRequest<TRequest>()
        {
            // BinaryData with bytes takes the binary path. A text payload arrives with an empty
            // BinaryData, since Write sends a missing one as length 0.
            if (BinaryData is { Length: > 0 })
            {
                return (TRequest)Serialization.ReadBinary(typeof(TRequest), BinaryData, BinarySerializationSettings.Latest);
            }

            return Serialization.Deserialize<TRequest>(Data, false);
        }

        /// <summary>
        /// Same selection as the generic overload, but returns null when both payload fields are
        /// empty.
        /// </summary>
        public object GetRequest(Type TRequest)
        {
            if (BinaryData is { Length: > 0 }) return Serialization.ReadBinary(TRequest, BinaryData, BinarySerializationSettings.Latest);
            // After Read, Data is never null, because ReadString always returns a string, so this
            // branch is reached even when the text is empty.
            if (Data != null) return Serialization.Deserialize(TRequest, Data, false);
            return null;
        }
        
        public TResponse GetResponse<TResponse>()
            where TResponse : Response, new()
        {
            // Both the payload and the error code travel in the reply, so a failed call can still
            // carry a partly filled response.
            var response = GetRequest<TResponse>();

            // An error-only message, such as one from Error, may have no payload to deserialize. A
            // new instance here lets the error status below still be set.
            if (response == null)
            {
                response = new TResponse();
            }

            // NONE keeps the Status the payload carried; each other code overwrites it with Error
            // and appends one message.
            switch (ErrorCode)
            {
                case RequestError.NONE:
                    break;
                case RequestError.DISCONNECTED:
                    response.Status = StatusCode.Error;
                    response.Messages.Add("Server disconnected");
                    break;
                case RequestError.UNKNOWN:
                    response.Status = StatusCode.Error;
                    response.Messages.Add("Unknown Error");
                    break;
                case RequestError.TIMEOUT:
                    response.Status = StatusCode.Error;
                    response.Messages.Add("Timeout");
                    break;
            }

            return response;
        }

        [UsedImplicitly]
        public static IPCMessage Query<T>(QueryRequest<T> request)
            where T : Entity, new()
        {
            // Entity requests are routed by typeof(T).Name, which is the short name without its
            // namespace. The untyped requests below send a null Type, which Write sends as "".
            return CreateRequest(Guid.NewGuid(), Method.Query, typeof(T).Name, request);
        }
        public static IPCMessage Save<T>(SaveRequest<T> request)
            where T : Entity, new()
        {
            return CreateRequest(Guid.NewGuid(), Method.Save, typeof(T).Name, request);
        }
        
        public static IPCMessage MultiSave<T>(MultiSaveRequest<T> request)
            where T : Entity, new()
        {
            return CreateRequest(Guid.NewGuid(), Method.MultiSave, typeof(T).Name, request);
        }
        public static IPCMessage Delete<T>(DeleteRequest<T> request)
            where T : Entity, new()
        {
            return CreateRequest(Guid.NewGuid(), Method.Delete, typeof(T).Name, request);
        }
        public static IPCMessage MultiDelete<T>(MultiDeleteRequest<T> request)
            where T : Entity, new()
        {
            return CreateRequest(Guid.NewGuid(), Method.MultiDelete, typeof(T).Name, request);
        }
        
        public static IPCMessage QueryMultiple(MultiQueryRequest request)
        {
            return CreateRequest(Guid.NewGuid(), Method.QueryMultiple, null, request);
        }

        public static IPCMessage Validate(ValidateRequest request)
        {
            return CreateRequest(Guid.NewGuid(), Method.Validate, null, request);
        }

        public static IPCMessage Check2FA(Check2FARequest request)
        {
            return CreateRequest(Guid.NewGuid(), Method.Check2FA, null, request);
        }

        /// <summary>
        /// An error message has a new RequestID and no payload. The receiver gets only the error
        /// code through GetResponse.
        /// </summary>
        public static IPCMessage Error(RequestError error)
        {
            return new IPCMessage(Guid.NewGuid(), Method.None, null, "", error);
        }

        public static IPCMessage Ping(PingRequest request)
        {
            return CreateRequest(Guid.NewGuid(), Method.Ping, null, request);
        }

        public static IPCMessage Info(InfoRequest request)
        {
            return CreateRequest(Guid.NewGuid(), Method.Info, null, request);
        }

        public static IPCMessage Version(VersionRequest request)
        {
            return CreateRequest(Guid.NewGuid(), Method.Version, null, request);
        }

        [UsedImplicitly]
        public static IPCMessage ReleaseNotes(ReleaseNotesRequest request)
        {
            return CreateRequest(Guid.NewGuid(), Method.ReleaseNotes, null, request);
        }

        public static IPCMessage Installer(InstallerRequest request)
        {
            return CreateRequest(Guid.NewGuid(), Method.Installer, null, request);
        }

        [UsedImplicitly]
        public static IPCMessage Push<TPush>(TPush push)
            where TPush : BaseObject
        {
            return Push(typeof(TPush), push);
        }

        [UsedImplicitly]
        public static IPCMessage Push(Type TPush, BaseObject push)
        {
            // Unlike the entity factories, Push takes its type string from EntityName() on the
            // runtime Type that is passed in.
            return CreateRequest(Guid.NewGuid(), Method.Push, TPush.EntityName(), push);
        }
        
        public void SerializeBinary(CoreBinaryWriter writer)
        {
            Write(writer);
        }

        public void DeserializeBinary(CoreBinaryReader reader)
        {
            Read(reader);
        }

        /// <summary>
        /// The wire layout is the request ID, the method as an int, Type, Data, the byte count as
        /// an int, the raw bytes and the error as an int. The strings use BinaryWriter's length
        /// prefix. Read must consume the fields in this exact order.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            // This must pair with ReadGuid in Read, or every later field would be misaligned.
            SerializationUtils.Write(writer, RequestID);
            writer.Write((int)Method);
            writer.Write(Type ?? "");
            writer.Write(Data ?? "");
            // A null BinaryData is written as length 0 with no bytes, so Read returns an empty
            // array and never null.
            writer.Write(BinaryData?.Length ?? 0);
            if (BinaryData != null) writer.Write(BinaryData);
            writer.Write((int)ErrorCode);
        }

        /// <summary>
        /// Read also sets ErrorCode, so a received message carries the sender's code instead of the
        /// UNKNOWN default.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            RequestID = reader.ReadGuid();
            Method = (Method)reader.ReadInt32();
            Type = reader.ReadString();
            Data = reader.ReadString();
            var length = reader.ReadInt32();
            BinaryData = ReadBlock(reader, length);
            ErrorCode = (RequestError)reader.ReadInt32();
        }

        /// <summary>
        /// Reads a block whose length was declared earlier. If the stream ends early, it returns
        /// the bytes it got, which can be fewer than the declared length.
        /// </summary>
        private static byte[] ReadBlock(BinaryReader reader, int length)
        {
            const int chunkSize = 81920;
            if (length < 0) throw new InvalidDataException("Invalid binary data length.");
            // Small blocks take a single ReadBytes call. Larger ones are copied in chunks through
            // a MemoryStream.
            if (length <= chunkSize) return reader.ReadBytes(length);

            using var buffer = new MemoryStream();
            var remaining = length;
            // For example, a length of 200000 is read as 81920, then 81920, then 36160 bytes, and
            // remaining reaches 0.
            while (remaining > 0)
            {
                var chunk = reader.ReadBytes(Math.Min(remaining, chunkSize));
                // An empty chunk means the stream has ended. Breaking here stops the loop from
                // spinning forever with bytes still owed.
                if (chunk.Length == 0) break;
                buffer.Write(chunk, 0, chunk.Length);
                remaining -= chunk.Length;
            }
            return buffer.ToArray();
        }
    }
}
