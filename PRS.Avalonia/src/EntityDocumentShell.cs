using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// Shell for a document attached to an entity (an EntityDocument of the entity's link type): the
/// owning entity, the stored document, its file name and thumbnail.
/// </summary>
public abstract class EntityDocumentShell<TModel, TParent, TParentLink, TEntity> : Shell<TModel, TEntity>, IDocumentShell, IEntityDocumentShell
    where TModel : ICoreRepository
    where TParent : Entity, new()
    where TParentLink : EntityLink<TParent>, new()
    where TEntity : EntityDocument<TParentLink>, new()
{
    public Guid EntityID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public Guid ParentID
    {
        get => EntityID;
        set => EntityID = value;
    }

    public Guid DocumentID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string FileName
    {
        get => Get<string>();
        set => Set(value);
    }

    public byte[]? Thumbnail
    {
        get => Get<byte[]?>();
        set => Set(value);
    }

    public string Caption => FileName;

    protected override void ConfigureColumns(ShellColumns<TModel, TEntity> columns)
    {
        columns.Map(nameof(EntityID), x => x.Entity.ID)
            .Map(nameof(DocumentID), x => x.Document.ID)
            .Map(nameof(FileName), x => x.Document.FileName)
            .Map(nameof(Thumbnail), x => x.Thumbnail);
    }

    public override string[] TextSearchValues() => [FileName];
}
