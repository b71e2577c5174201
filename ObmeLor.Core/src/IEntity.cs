/*
 * Defines an entity with Guid ID and Deleted fields and change tracking. Also defines an entity
 * document that links an entity to a document with notes, a thumbnail and a superseded date, and a
 * contract for a form description.
 */
using System;

namespace ObmeLor.Core;

public interface IEntity
{
    Guid ID { get; set; }
    Guid Deleted { get; set; }

    bool IsChanged();
    void CommitChanges();
    void CancelChanges();
}

public interface IEntityDocument : IEntity
{
    IEntityLink Entity { get; }
    /// <summary>
    /// The attribute has no error flag, so uses still compile with a warning; ObsoleteProperty
    /// names the replacement.
    /// </summary>
    [Obsolete("Replaced by Entity")]
    [ObsoleteProperty("Entity")]
    IEntityLink EntityLink { get; }
    DocumentLink Document { get; }
    [Obsolete("Replaced by Document")]
    [ObsoleteProperty("Document")]
    DocumentLink DocumentLink { get; }
    DateTime Superceded { get; set; }
    byte[] Thumbnail { get; set; }
    string Notes { get; set; }
}

public interface IEntityForm
{
    string Description { get; set; }
}
