/*
 * Runs one or more keyed queries in a single RPC call and returns one keyed table per query. Each
 * definition names an entity type, then a filter, columns, sort order and range. On reading, the
 * type is resolved first because it chooses the generic filter, column and sort types to
 * deserialize. The result pairs each key with a CoreTable so a caller can match tables to queries.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace ObmeLor.Rpc
{
    public class RpcQueryCommand: IRpcCommand<RpcQueryParameters,RpcQueryResult>, IRpcLogCommand
    {
        
    }

    public class RpcQueryDefinition : ISerializeBinary
    {
        public string Key { get; set; }
        public Type Type { get; set; }
        public IFilter Filter { get; set; }
        public IColumns Columns { get; set; }
        public ISortOrder Sort { get; set; }
        public CoreRange Range { get; set; }

        public void SerializeBinary(CoreBinaryWriter writer)
        {
            // A null Key is written as an empty string, so it reads back as empty rather than
            // null.
            writer.Write(Key ?? String.Empty);
            writer.Write(Type.EntityName());
            writer.WriteBinaryValue(Filter);
            writer.WriteBinaryValue(Columns);
            writer.WriteBinaryValue(Sort);
            writer.WriteBinaryValue(Range);
        }

        public void DeserializeBinary(CoreBinaryReader reader)
        {
            Key = reader.ReadString();
            Type = reader.ReadString().GetEntity();
            // The generic types are closed over the entity type just read: for entity type T this
            // reads a Filter<T>. The as cast yields null if the value read is not an IFilter.
            Filter = reader.ReadBinaryValue(typeof(Filter<>).MakeGenericType(Type)) as IFilter;
            Columns = reader.ReadBinaryValue(typeof(Columns<>).MakeGenericType(Type)) as IColumns;
            Sort = reader.ReadBinaryValue(typeof(SortOrder<>).MakeGenericType(Type)) as ISortOrder;
            Range = reader.ReadBinaryValue<CoreRange>();
        }

        public string FullDescription() => $"[{Filter}]";

        public string ShortDescription() => "Query";
    }
    
    public class RpcQueryParameters : IRpcCommandParameters
    {
        public string CommandName => $"Query";
        
        public RpcQueryDefinition[] Queries { get; set; }
        
        public void SerializeBinary(CoreBinaryWriter writer)
        {
            writer.WriteBinaryValue(Queries);
        }

        public void DeserializeBinary(CoreBinaryReader reader)
        {
            Queries = reader.ReadBinaryValue<RpcQueryDefinition[]>();
        }

        /// <summary>
        /// Joins the queries as Key=[filter], separated by commas; two queries A and B give
        /// A=[...], B=[...].
        /// </summary>
        public string FullDescription() => String.Join(", ", Queries.Select(x => $"{x.Key}={x.FullDescription()}")) ?? String.Empty;

        public string ShortDescription() => "Query";
    }

    public class RpcQueryResult : IRpcCommandResult
    {
        public RpcQueryTable[] Tables { get; set; }
        
        public void SerializeBinary(CoreBinaryWriter writer)
        {
            writer.WriteBinaryValue(Tables);
        }

        public void DeserializeBinary(CoreBinaryReader reader)
        {
            Tables = reader.ReadBinaryValue<RpcQueryTable[]>();
        }

        public string FullDescription()
        {
            // Reports row and column counts for each table, for example Key=(10 Rows / 3 Columns).
            return String.Join(", ", Tables.Select(x => $"{x.Key}=({x.Table.Rows.Count} Rows / {x.Table.Columns.Count} Columns)")) ?? String.Empty;
        }
    }
    
    public class RpcQueryTable: ISerializeBinary
    {
        public string Key { get; set; }
        public CoreTable Table { get; set; }
        
        public void SerializeBinary(CoreBinaryWriter writer)
        {
            writer.Write(Key);
            writer.WriteBinaryValue(Table);
        }

        public void DeserializeBinary(CoreBinaryReader reader)
        {
            Key = reader.ReadString();
            Table = reader.ReadBinaryValue<CoreTable>();
        }

        public string FullDescription()
        {
            return $"{Table.Rows.Count} records / {Table.Columns.Count} columns returned";
        }
    }
}
