/*
 * Provides the repository and row type for documents attached to stock movement batches. The model
 * forwards its host, filter factory and filename factory unchanged to CoreRepository, and the
 * shell maps each row's document and batch identifiers, thumbnail bytes and file name from the
 * StockMovementBatchDocument entity.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Selnoto.Classes;
using DialogHostAvalonia;
using ObmeLor.Avalonia;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class StockMovementBatchDocumentModel(
    IModelHost host,
    Func<Filter<StockMovementBatchDocument>> filter,
    Func<string> filename) : CoreRepository<StockMovementBatchDocumentModel, StockMovementBatchDocumentShell, StockMovementBatchDocument>(host, filter, filename)
{
}

public class StockMovementBatchDocumentShell : EntityDocumentShell<StockMovementBatchDocumentModel, StockMovementBatch, StockMovementBatchLink, StockMovementBatchDocument>
{
    /// <summary>
    /// Taken from the linked Document's ID, not from the ID of the attachment row itself.
    /// </summary>
    public Guid DocumentID
    {
        get => Get<Guid>(nameof(DocumentID));
        set => Set(value, true, nameof(DocumentID));
    }

    /// <summary>
    /// Mapped from Entity.ID; with these generic arguments the entity is the StockMovementBatch
    /// that owns the document.
    /// </summary>
    public Guid BatchID
    {
        get => Get<Guid>(nameof(BatchID));
        set => Set(value, true, nameof(BatchID));
    }

    public byte[] Thumbnail
    {
        get => Get<byte[]>(nameof(Thumbnail));
        set => Set(value, true, nameof(Thumbnail));
    }

    public string FileName
    {
        get => Get<string>(nameof(FileName));
        set => Set(value, true, nameof(FileName));
    }

    protected override void ConfigureColumns(ShellColumns<StockMovementBatchDocumentModel, StockMovementBatchDocument> columns)
    {
        columns
            .Map(nameof(DocumentID), x => x.Document.ID)
            .Map(nameof(BatchID), x => x.Entity.ID)
            .Map(nameof(Thumbnail), x => x.Thumbnail)
            .Map(nameof(FileName), x => x.Document.FileName)
            ;
    }
}
