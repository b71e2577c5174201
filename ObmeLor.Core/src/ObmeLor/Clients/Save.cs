using System.Text.Json.Serialization;
using ObmeLor.Core;

namespace ObmeLor.Clients;

/// <summary>
/// Saves one entity. With ReturnOnlyChanged the reply carries just the values the server changed,
/// rather than the whole saved entity.
/// </summary>
public class SaveRequest<TEntity> : Request, ISerializeBinary where TEntity : Entity, new()
{
    [JsonConstructor]
    public SaveRequest()
    {
    }

    /// <summary>
    /// ReturnOnlyChanged is left false, so by default the reply holds the whole entity.
    /// </summary>
    public SaveRequest(TEntity item, string auditNote)
    {
        Item = item;
        AuditNote = auditNote;
    }

    public TEntity Item { get; set; } = new();
    public string AuditNote { get; set; } = "";
    public bool ReturnOnlyChanged { get; set; }

    public override RequestMethod GetMethod() => RequestMethod.Save;

    /// <summary>
    /// The field order must match DeserializeBinary exactly. ReturnOnlyChanged goes last, after
    /// AuditNote.
    /// </summary>
    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        writer.WriteObject(Item);
        writer.Write(AuditNote ?? "");
        writer.Write(ReturnOnlyChanged);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        Item = reader.ReadObject<TEntity>();
        AuditNote = reader.ReadString();
        ReturnOnlyChanged = reader.ReadBoolean();
    }
}

/// <summary>
/// Either the saved entity, or the values the server changed on it, keyed by property name.
/// </summary>
public class SaveResponse<TEntity> : Response, ISerializeBinary where TEntity : Entity, new()
{
    public TEntity? Item { get; set; }
    public Dictionary<string, object?> ChangedValues { get; set; } = new();

    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        // A presence flag goes before Item so that a null Item round-trips; the reader checks the
        // flag before reading an entity.
        writer.Write(Item != null);
        if (Item != null)
            writer.WriteObject(Item);
        // ChangedValues is always written, as a count of zero when it is empty.
        ChangedValuesSerialization.Write<TEntity>(writer, ChangedValues);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        Item = reader.ReadBoolean() ? reader.ReadObject<TEntity>() : null;
        ChangedValues = ChangedValuesSerialization.Read<TEntity>(reader);
    }
}

/// <summary>
/// Saves several entities under one audit note.
/// </summary>
public class MultiSaveRequest<TEntity> : Request, ISerializeBinary where TEntity : Entity, new()
{
    [JsonConstructor]
    public MultiSaveRequest()
    {
    }

    public MultiSaveRequest(TEntity[] items, string auditNote)
    {
        Items = items;
        AuditNote = auditNote;
    }

    public TEntity[] Items { get; set; } = Array.Empty<TEntity>();
    public string AuditNote { get; set; } = "";
    public bool ReturnOnlyChanged { get; set; }

    public override RequestMethod GetMethod() => RequestMethod.MultiSave;

    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        // Same order as DeserializeBinary: base, Items, AuditNote, ReturnOnlyChanged.
        writer.WriteObjects(Items);
        writer.Write(AuditNote ?? "");
        writer.Write(ReturnOnlyChanged);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        Items = reader.ReadObjects<TEntity>().ToArray();
        AuditNote = reader.ReadString();
        ReturnOnlyChanged = reader.ReadBoolean();
    }
}

/// <summary>
/// Either the saved entities, or for each entity in request order the values the server changed.
/// </summary>
public class MultiSaveResponse<TEntity> : Response, ISerializeBinary where TEntity : Entity, new()
{
    public TEntity[]? Items { get; set; }
    public List<Dictionary<string, object?>> ChangedValues { get; set; } = new();

    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        // A presence flag lets a null Items round-trip.
        writer.Write(Items != null);
        if (Items != null)
            writer.WriteObjects(Items);
        // The count lets the reader know how many dictionaries follow. On read, a count of zero or
        // less gives an empty list.
        writer.Write(ChangedValues.Count);
        foreach (var values in ChangedValues)
            ChangedValuesSerialization.Write<TEntity>(writer, values);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        Items = reader.ReadBoolean() ? reader.ReadObjects<TEntity>().ToArray() : null;
        ChangedValues = new List<Dictionary<string, object?>>();
        for (var count = reader.ReadInt32(); count > 0; count--)
            ChangedValues.Add(ChangedValuesSerialization.Read<TEntity>(reader));
    }
}

/// <summary>
/// Writes changed values as name and value pairs, each value in the binary form of its property's
/// type; names that are not properties of TEntity are left out.
/// </summary>
internal static class ChangedValuesSerialization
{
    public static void Write<TEntity>(CoreBinaryWriter writer, Dictionary<string, object?> values)
    {
        // Names that are not properties of TEntity are dropped before the count is written. For
        // example, keys {Name, Bogus} write a count of 1 and one pair.
        var properties = values
            .Select(x => (x.Key, x.Value, Property: DatabaseSchema.Property(typeof(TEntity), x.Key)))
            .Where(x => x.Property != null)
            .ToArray();
        writer.Write(properties.Length);
        foreach (var (key, value, property) in properties)
        {
            writer.Write(key);
            // Each value is written in its property's binary form, so the reader decodes it with
            // the same type.
            writer.WriteBinaryValue(property.PropertyType, value);
        }
    }

    public static Dictionary<string, object?> Read<TEntity>(CoreBinaryReader reader)
    {
        var values = new Dictionary<string, object?>();
        for (var count = reader.ReadInt32(); count > 0; count--)
        {
            var key = reader.ReadString();
            // The value's type comes from TEntity's property of the same name, so reader and
            // writer must use the same TEntity.
            values[key] = reader.ReadBinaryValue(DatabaseSchema.PropertyStrict(typeof(TEntity), key).PropertyType);
        }
        return values;
    }
}
