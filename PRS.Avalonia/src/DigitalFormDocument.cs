/*
 * Defines the repository and the row shell for documents attached to digital forms. The shell maps
 * the owning entity's ID, the document's ID and file name, and a thumbnail image.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class DigitalFormDocumentModel : CoreRepository<DigitalFormDocumentModel, DigitalFormDocumentShell, DigitalFormDocument>
{
    /// <summary>
    /// Adds nothing of its own: the host, the filter factory and the optional filename factory all
    /// go straight to the base repository.
    /// </summary>
    public DigitalFormDocumentModel(IModelHost host, Func<Filter<DigitalFormDocument>> filter, Func<String>? filename = null) : base (host, filter, filename)
    {
    }
}

/// <summary>
/// Implements IEntityDocumentShell, so code written against that interface can use these rows
/// through ParentID, DocumentID, FileName and Thumbnail.
/// </summary>
public class DigitalFormDocumentShell : Shell<DigitalFormDocumentModel, DigitalFormDocument>, IEntityDocumentShell
{
    public Guid ParentID
    {
        get => Get<Guid>();
        set => Set<Guid>(value);
    }
    
    public Guid DocumentID
    {
        get => Get<Guid>();
        set => Set<Guid>(value);
    }
    
    public String FileName
    {
        get => Get<String>();
        set => Set<String>(value);
    }
    
    public Byte[] Thumbnail
    {
        get => Get<Byte[]>();
        set => Set<Byte[]>(value);
    }
    
    protected override void ConfigureColumns(ShellColumns<DigitalFormDocumentModel, DigitalFormDocument> columns)
    {
        // ParentID comes from the linked entity's ID, not from a column on the document itself.
        columns
            .Map("ParentID", x => x.Entity.ID)
            .Map("DocumentID", x => x.Document.ID)
            .Map("FileName", x => x.Document.FileName)
            .Map("Thumbnail", x => x.Thumbnail);
    }
}
