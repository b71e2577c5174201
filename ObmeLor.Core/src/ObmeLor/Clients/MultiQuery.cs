/*
 * Bundles several table queries into one request, each under a caller-chosen key and tied to an
 * entity type. Each query is a MultiQueryTableQuery<TEntity> built by reflection from that type:
 * from an IQueryDef in AddQuery, from an entity name read off the binary stream, or from the Type
 * field in JSON. In binary form the request writes its base fields, a count, and then for each
 * query its key, entity name, filter, columns and sort. When reading, the static reader consumes
 * the name to pick the generic type before the instance reads the rest.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ObmeLor.Core;

namespace ObmeLor.Clients;

public interface IMultiQueryTableQuery
{
    [JsonPropertyOrder(0)] public string Type { get; }
    public IFilter Filter { get; set; }
    public IColumns Columns { get; set; }
    public ISortOrder Sort { get; set; }

    /// <summary>
    /// The default body writes only the entity name. MultiQueryTableQuery has its own public
    /// SerializeBinary, which is what runs through the interface, and it also appends the filter,
    /// columns and sort.
    /// </summary>
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        SerializeBinary(this, writer);
    }
    public static IMultiQueryTableQuery DeserializeBinary(CoreBinaryReader reader)
    {
        // Reads the entity name written by the static SerializeBinary and resolves it to a type,
        // then creates the matching generic query. That instance then reads the filter, columns
        // and sort that follow.
        var type = CoreUtils.GetEntity(reader.ReadString())!;
        var output = Activator.CreateInstance(typeof(MultiQueryTableQuery<>).MakeGenericType(type)) as ISerializeBinary;;
        output.DeserializeBinary(reader);
        return output as IMultiQueryTableQuery;
    }
    
    public static void SerializeBinary(IMultiQueryTableQuery query, CoreBinaryWriter writer)
    {
        writer.Write(query.Type);
    }
}

public class MultiQueryTableQuery<TEntity> : IMultiQueryTableQuery, ISerializeBinary where TEntity : Entity, new()
{
    /// <summary>
    /// This name is written to the binary stream and to JSON, and CoreUtils.GetEntity resolves it
    /// back to TEntity when read.
    /// </summary>
    public string Type => CoreUtils.EntityName(typeof(TEntity));
    public Filter<TEntity> Filter { get; set; }
    public Columns<TEntity> Columns { get; set; }
    public SortOrder<TEntity> Sort { get; set; }
    /// <summary>
    /// A value built for another entity type fails the as cast and is stored as null, so the
    /// untyped setters keep only parts that match TEntity.
    /// </summary>
    IFilter IMultiQueryTableQuery.Filter { get => Filter; set => Filter = value as Filter<TEntity>; }
    IColumns IMultiQueryTableQuery.Columns { get => Columns; set => Columns = value as Columns<TEntity>; }
    ISortOrder IMultiQueryTableQuery.Sort { get => Sort; set => Sort = value as SortOrder<TEntity>; }

    /// <summary>
    /// Writes the entity name, filter, columns and sort in that order. DeserializeBinary reads only
    /// the last three, because IMultiQueryTableQuery.DeserializeBinary has already consumed the
    /// name.
    /// </summary>
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        IMultiQueryTableQuery.SerializeBinary(this, writer);
        FilterSerialization.Write(writer, Filter);
        ColumnSerialization.Write(writer, Columns);
        SortOrderSerialization.Write(writer, Sort);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        Filter = FilterSerialization.ReadFilter<TEntity>(reader);
        Columns = ColumnSerialization.ReadColumns<TEntity>(reader);
        Sort = SortOrderSerialization.ReadSortOrder<TEntity>(reader);
    }
}

public class MultiQueryRequest : Request, ISerializeBinary
{
    
    public Dictionary<string, IMultiQueryTableQuery> Queries { get; set; } = new Dictionary<string, IMultiQueryTableQuery>();

    /// <summary>
    /// Wraps an untyped query definition in the generic query for its entity type; the definition's
    /// Range is not carried over.
    /// </summary>
    public void AddQuery(string key, IQueryDef queryDef)
    {
        var queryType = typeof(MultiQueryTableQuery<>).MakeGenericType(queryDef.Type);
        var clientQuery = Activator.CreateInstance(queryType) as IMultiQueryTableQuery;
        clientQuery.Filter = queryDef.Filter;
        clientQuery.Columns = queryDef.Columns;
        clientQuery.Sort = queryDef.SortOrder;
        // Uses Dictionary.Add, so adding a key that is already present throws instead of replacing
        // the earlier query.
        Queries.Add(key, clientQuery);
    }

    public override RequestMethod GetMethod() => RequestMethod.MultiQuery;
    
    /// <summary>
    /// Writes the base fields, then the query count, then each key followed by that query's own
    /// data.
    /// </summary>
    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        writer.Write(Queries.Count);
        foreach (var(key, clientQuery) in Queries)
        {
            writer.Write(key);
            clientQuery.SerializeBinary(writer);
        }
    }
    
    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        var count = reader.ReadInt32();
        for (var index = 0; index < count; index++)
        {
            var key = reader.ReadString();
            var clientQueryDef = IMultiQueryTableQuery.DeserializeBinary(reader);
            // Uses indexer assignment, so a key repeated in the stream keeps the last query read
            // instead of throwing.
            Queries[key] = clientQueryDef;
        }
        
    }
}

public class MultiQueryRequestConverter : CustomJsonConverter<MultiQueryRequest>
{
    
    /// <summary>
    /// Collects the fields of one JSON query object, then builds the generic query for its entity
    /// type once the object ends.
    /// </summary>
    private IMultiQueryTableQuery ReadQuery(ref Utf8JsonReader reader, JsonSerializerOptions options)
    {
        Type type = null!;
        IFilter? filter = null;
        IColumns? columns = null;
        ISortOrder? sort = null;
        ReadObject(ref reader, (ref Utf8JsonReader reader, string property) =>
        {
            switch (property)
            {
                case "Type":
                    {
                        var name = reader.GetString() ?? "";
                        type = CoreUtils.GetEntity(name)!;
                        if (type == null)
                            throw new JsonException("Invalid type name " + name);
                        break;
                    }
                // This case is reached for any field other than Type while no type is known yet,
                // so every field before Type is rejected. Type must come first because the other
                // parts are deserialized as generic types of that entity.
                case var _ when type == null :
                    throw new JsonException("'Type' expected as first field, got " + property);
                case "Filter":
                    filter = (JsonSerializer.Deserialize(ref reader, typeof(Filter<>).MakeGenericType(type), options)) as IFilter;
                    break;
                case "Columns":
                    columns = JsonSerializer.Deserialize(ref reader, typeof(Columns<>).MakeGenericType(type), options) as IColumns;
                    break;
                case "Sort":
                    sort = JsonSerializer.Deserialize(ref reader, typeof(SortOrder<>).MakeGenericType(type), options) as ISortOrder;
                    break;
                default:
                    reader.Skip();
                    break;
            }
        });
        // This check also catches an empty object or one with no Type field at all.
        if (type == null)
            throw new JsonException("'Type' field expected");
        var queryType = typeof(MultiQueryTableQuery<>).MakeGenericType(type);
        var clientQuery = Activator.CreateInstance(queryType) as IMultiQueryTableQuery;
        clientQuery.Filter = filter;
        clientQuery.Columns = columns;
        clientQuery.Sort = sort;
        return clientQuery;
    }

    public override MultiQueryRequest Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Only Queries and Credentials are read and any other property is skipped. A null
        // Credentials value is replaced with a new Credentials.
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException();
        var multiQuery = new MultiQueryRequest();
        ReadObject(ref reader, (ref Utf8JsonReader reader, string property) =>
        {
            switch (property)
            {
                case "Queries":
                    // Each property name inside Queries is a query key and its value is one query
                    // object; a repeated key overwrites the earlier one.
                    ReadObject(ref reader, (ref Utf8JsonReader reader, string key) =>
                    {
                        multiQuery.Queries[key] = ReadQuery(ref reader, options);
                    });
                    break;
                case "Credentials":
                    multiQuery.Credentials = JsonSerializer.Deserialize<Credentials>(ref reader, options) ?? new Credentials();
                    break;
                default:
                    reader.Skip();
                    break;
            }
        });
        return multiQuery;
    }

    /// <summary>
    /// Writes Credentials, then a Queries object with one property per key. Each query is
    /// serialized through the IMultiQueryTableQuery type, and Read requires its Type field to come
    /// before Filter, Columns and Sort.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, MultiQueryRequest value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WritePropertyName(nameof(Request.Credentials));
        JsonSerializer.Serialize(writer, value.Credentials, options);
        writer.WriteStartObject(nameof(value.Queries));
        foreach (var(key, query) in value.Queries)
        {
            writer.WritePropertyName(key);
            JsonSerializer.Serialize(writer, query, options);
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
    }
}
