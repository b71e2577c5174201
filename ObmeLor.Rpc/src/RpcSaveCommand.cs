/*
 * Saves a batch of entities of one type over RPC and returns per-record changes. The parameters
 * write the entity name, then the items, then the audit note. The reader resolves the type from
 * that name before reading the items as that type. The result sends each delta as a count of key
 * and value pairs, and looks up each value's binary type from the schema by property name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;

// ReSharper disable once CheckNamespace
namespace ObmeLor.Rpc
{
    public class RpcSaveCommand : IRpcCommand<RpcSaveParameters, RpcSaveResult>, IRpcLogCommand
    {
    }

    public class RpcSaveItem : ISerializeBinary
    {
        public Guid Key { get; set; }
        public Type Type { get; set; }
        public Entity Entity { get; set; }

        /// <summary>
        /// Every new item gets a fresh Guid key, which DeserializeBinary overwrites with the key
        /// that was sent.
        /// </summary>
        public RpcSaveItem() => Key = Guid.NewGuid();
        
        public void SerializeBinary(CoreBinaryWriter writer)
        {
            writer.Write(Key);
            writer.Write(Type.EntityName());
            // The entity is written against its declared Type. DeserializeBinary uses that Type
            // again to read it back and cast it to Entity.
            writer.WriteBinaryValue(Type, Entity);
        }

        public void DeserializeBinary(CoreBinaryReader reader)
        {
            Key = reader.ReadGuid();
            Type = reader.ReadString().GetEntity();
            Entity = reader.ReadBinaryValue(Type) as Entity;
        }
    }

    public class RpcSaveParameters : IRpcCommandParameters
    {
        public string CommandName => $"Save";

        public Type Type { get; set; }
        public Entity[] Items { get; set; }
        
        public string AuditNote { get; set; } 

        public bool ExcludeCustomProperties { get; set; }

        public RpcSaveParameters()
        {
            Items = [];
            AuditNote = "";
        }
        
        public void SerializeBinary(CoreBinaryWriter writer)
        {
            writer.Write(Type.EntityName());
            writer.WriteObjects(Type, Items,
                p => ExcludeCustomProperties ? p is StandardProperty : true);
            writer.Write(AuditNote);
        }

        public void DeserializeBinary(CoreBinaryReader reader)
        {
            var name = reader.ReadString();
            Type = name.GetEntity();
            Items = reader.ReadObjects<Entity>(Type).ToArray();
            AuditNote = reader.ReadString();
        }

        /// <summary>
        /// Includes each item's string form, joined by commas.
        /// </summary>
        public string FullDescription() => $"Save{Type.Name}({Items.Length}) Data=[{string.Join(", ", (IEnumerable<Entity>)Items)}]";

        public string ShortDescription() => $"Save{Type.Name}({Items.Length})";
    }

    public class RpcSaveResult : IRpcCommandResult
    {
        public Type Type { get; set; }
        public Dictionary<string, object>[] Deltas { get; set; }

        public RpcSaveResult() => Deltas = [];
        
        public void SerializeBinary(CoreBinaryWriter writer)
        {
            writer.Write(Type.EntityName());
            
            // Layout: the record count, then for each record its field count followed by name and
            // value pairs. DeserializeBinary reads the same counts to rebuild the dictionaries.
            writer.Write(Deltas.Length);
            foreach (var record in Deltas)
            {
                writer.Write(record.Count);
                foreach (var (key, value) in record)
                {
                    writer.Write(key);
                    // A key with no schema property is written as object, and the reader falls
                    // back the same way. Both ends therefore need the same schema for Type to
                    // agree on each value's encoding.
                    writer.WriteBinaryValue(DatabaseSchema.Property(Type, key)?.PropertyType ?? typeof(object), value);
                }
            }
        }

        public void DeserializeBinary(CoreBinaryReader reader)
        {
            var results = new List<Dictionary<string, object>>();
            
            var name = reader.ReadString();
            Type = name.GetEntity();
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                var record = new Dictionary<string, object>();
                var fieldCount = reader.ReadInt32();
                for (var j = 0; j < fieldCount; j++)
                {
                    var key = reader.ReadString();
                    var value = reader.ReadBinaryValue(DatabaseSchema.Property(Type, key)?.PropertyType ?? typeof(object));
                    record[key] = value;
                }
                results.Add(record);
            }

            Deltas = results.ToArray();
        }

        public string FullDescription()
        {
            return null;
        }
    }
}
