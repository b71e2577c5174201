/*
 * Wraps one pushed object together with its entity type. The type is written first, by entity
 * name, so the reader can resolve it and then read the object as that type. Create takes the type
 * from its generic argument.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.Rpc
{
    public class RpcPush: ISerializeBinary
    {
        public Type Type { get; set; }
        public BaseObject Object { get; set; }

        public void SerializeBinary(CoreBinaryWriter writer)
        {
            writer.Write(Type.EntityName());
            writer.WriteObject(Object, Type);
        }

        public void DeserializeBinary(CoreBinaryReader reader)
        {
            Type = reader.ReadString().GetEntity();
            Object = reader.ReadObject<BaseObject>(Type);
        }

        public static RpcPush Create<TPush>(TPush push)
            where TPush: BaseObject => new()
        {
            Type = typeof(TPush), 
            Object = push
        };
    }
}
