using System.Text.Json.Serialization;
using ObmeLor.Core;

namespace ObmeLor.Clients;

/// <summary>
/// Asks for the rows of TEntity that match the filter, with the given columns, order and range.
/// Each part may be null, and travels as a flag followed by the part when it is set.
/// </summary>
public class QueryRequest<TEntity> : Request, ISerializeBinary where TEntity : Entity, new()
{
    [JsonConstructor]
    public QueryRequest()
    {
    }

    public QueryRequest(Filter<TEntity>? filter, Columns<TEntity>? columns, SortOrder<TEntity>? sort, CoreRange? range)
    {
        Filter = filter;
        Columns = columns;
        Sort = sort;
        Range = range;
    }

    public Filter<TEntity>? Filter { get; set; }
    public Columns<TEntity>? Columns { get; set; }
    public SortOrder<TEntity>? Sort { get; set; }
    public CoreRange? Range { get; set; }

    public override RequestMethod GetMethod() => RequestMethod.Query;

    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        FilterSerialization.Write(writer, Filter);
        ColumnSerialization.Write(writer, Columns);
        SortOrderSerialization.Write(writer, Sort);
        writer.Write(Range != null);
        Range?.SerializeBinary(writer);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        Filter = FilterSerialization.ReadFilter<TEntity>(reader);
        Columns = ColumnSerialization.ReadColumns<TEntity>(reader);
        Sort = SortOrderSerialization.ReadSortOrder<TEntity>(reader);
        Range = null;
        if (reader.ReadBoolean())
        {
            Range = new CoreRange();
            Range.DeserializeBinary(reader);
        }
    }
}

/// <summary>
/// The table of rows that a QueryRequest asked for; null when the query failed.
/// </summary>
public class QueryResponse<TEntity> : Response, ISerializeBinary where TEntity : Entity, new()
{
    public CoreTable? Items { get; set; }

    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        writer.Write(Items != null);
        Items?.SerializeBinary(writer);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        Items = null;
        if (reader.ReadBoolean())
        {
            Items = new CoreTable();
            Items.DeserializeBinary(reader);
        }
    }
}
