using System.Text.Json.Serialization;
using ObmeLor.Core;

namespace ObmeLor.Clients;

/// <summary>
/// Deletes one entity, recording the audit note against it.
/// </summary>
public class DeleteRequest<TEntity> : Request, ISerializeBinary where TEntity : Entity, new()
{
    /// <summary>
    /// Used for JSON. Item starts as a new empty entity and AuditNote as empty.
    /// </summary>
    [JsonConstructor]
    public DeleteRequest()
    {
    }

    public DeleteRequest(TEntity item, string auditNote)
    {
        Item = item;
        AuditNote = auditNote;
    }

    public TEntity Item { get; set; } = new();
    public string AuditNote { get; set; } = "";

    public override RequestMethod GetMethod() => RequestMethod.Delete;

    /// <summary>
    /// Write order is base, Item, AuditNote, and DeserializeBinary must read in the same order. A
    /// null note is written as empty and reads back as "".
    /// </summary>
    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        writer.WriteObject(Item);
        writer.Write(AuditNote ?? "");
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        Item = reader.ReadObject<TEntity>();
        AuditNote = reader.ReadString();
    }
}

/// <summary>
/// Only the status of the delete comes back.
/// </summary>
public class DeleteResponse<TEntity> : Response, ISerializeBinary where TEntity : Entity, new()
{
}

/// <summary>
/// Deletes several entities under one audit note.
/// </summary>
public class MultiDeleteRequest<TEntity> : Request, ISerializeBinary where TEntity : Entity, new()
{
    /// <summary>
    /// Used for JSON. Items starts as an empty array, never null.
    /// </summary>
    [JsonConstructor]
    public MultiDeleteRequest()
    {
    }

    public MultiDeleteRequest(TEntity[] items, string auditNote)
    {
        Items = items;
        AuditNote = auditNote;
    }

    public TEntity[] Items { get; set; } = Array.Empty<TEntity>();
    public string AuditNote { get; set; } = "";

    public override RequestMethod GetMethod() => RequestMethod.MultiDelete;

    /// <summary>
    /// Same order as DeserializeBinary: base, Items, AuditNote. A null note is written as empty.
    /// </summary>
    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        writer.WriteObjects(Items);
        writer.Write(AuditNote ?? "");
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        // The objects are read as a sequence, then copied into an array.
        Items = reader.ReadObjects<TEntity>().ToArray();
        AuditNote = reader.ReadString();
    }
}

/// <summary>
/// Only the status of the delete comes back.
/// </summary>
public class MultiDeleteResponse<TEntity> : Response, ISerializeBinary where TEntity : Entity, new()
{
}
