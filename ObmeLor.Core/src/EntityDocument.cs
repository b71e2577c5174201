/*
 * Defines the base for entities that attach a Document to another entity of link type T, with a
 * document type, a superseded time, a thumbnail and notes. IEntityDocument<T> uses default
 * interface members to expose the typed Entity through the non-generic IEntityDocument, so a
 * caller holding only the base interface reaches the same object. Type, Entity and Document are
 * get-only links obtained through InitializeField; Type is marked with DeleteAction.SetNull, and
 * Entity and Document with DeleteAction.Cascade. The obsolete EntityLink and DocumentLink getters
 * return Entity and Document.
 */
using System;

using ObmeLor.Core;

namespace ObmeLor.Core;

public interface IEntityDocument<T> : IEntityDocument where T : IEntityLink
{

    T Entity { get; }
    
    [Obsolete("Replaced by Entity")]
    [ObsoleteProperty("Entity")]
    T EntityLink { get; }

    /// <summary>
    /// This explicit implementation forwards IEntityDocument.Entity to the typed Entity, so both
    /// views return the same link object.
    /// </summary>
    IEntityLink IEntityDocument.Entity => Entity;
    
    [Obsolete]
    [ObsoleteProperty("Entity")]
    IEntityLink IEntityDocument.EntityLink => EntityLink;
}

[UserTracking(typeof(User))]
public abstract class EntityDocument<T> : Entity, IPersistent, IRemotable, IEntityDocument<T> where T : BaseObject, IEntityLink, new()
{
            
    #region Properties
        
    
    [EntityRelationship(DeleteAction.SetNull)]
    [EditorSequence(2)]
    public DocumentTypeLink Type => InitializeField(ref _Type);
    private DocumentTypeLink _Type;
        
    
    [EntityRelationship(DeleteAction.Cascade)]
    [NullEditor]
    public T Entity => InitializeField(ref _Entity);
    private T _Entity;
    [Obsolete("Replaced with Entity")]
    [ObsoleteProperty("Entity")]
    public T EntityLink
    {
        get => Entity;
        set
        {
            if (Equals(EntityLink, value))
                return;
            var _old = EntityLink;
            var _new = EntityLink;
            OnPropertyChanged("EntityLink", _old, _new);
        }
    }
        
    [EntityRelationship(DeleteAction.Cascade)]
    [EditorSequence(1)]
    public DocumentLink Document => InitializeField(ref _Document);
    private DocumentLink _Document;
    [Obsolete("Replaced with Document")]
    [ObsoleteProperty("Document")]
    public DocumentLink DocumentLink
    {
        get => Document;
        set
        {
            if (Equals(DocumentLink, value))
                return;
            var _old = DocumentLink;
            var _new = DocumentLink;
            OnPropertyChanged("DocumentLink", _old, _new);
        }
    }
        
        
    /// <summary>
    /// Stays DateTime.MinValue until it is assigned.
    /// </summary>
    [TimestampEditor(Visible = Visible.Optional)]
    [EditorSequence(3)]
    public DateTime Superceded
    {
        get => field;
        set
        {
            if (!DateTime.Equals(field, value))
                OnPropertyChanged(nameof(Superceded), field, field = value);
        }
    }
        
    
    [NullEditor]
    public byte[] Thumbnail
    {
        get => field;
        set
        {
            // As with Document.Data, array Equals compares references, so only assigning a
            // different array instance counts as a change.
            if (!Equals(field, value))
                OnPropertyChanged(nameof(Thumbnail), field, field = value);
        }
    }
        
    
    [MemoEditor]
    public string Notes
    {
        get => field;
        set
        {
            if (!string.Equals(field, value, System.StringComparison.Ordinal))
                OnPropertyChanged(nameof(Notes), field, field = value);
        }
    }
        
    #endregion

}
