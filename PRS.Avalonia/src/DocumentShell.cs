/*
 * Pairs a repository and a shell for stored documents, whose four properties can be set and map
 * one to one onto the entity's file name, raw bytes, CRC and timestamp columns. The global::
 * prefix pins the entity type to ObmeLor.Core.Document.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;

#nullable enable

namespace PRS.Avalonia;

public class DocumentModel : CoreRepository<DocumentModel, DocumentShell, global::ObmeLor.Core.Document>
{
    /// <summary>
    /// The file name factory is optional and defaults to null.
    /// </summary>
    public DocumentModel(IModelHost host, Func<Filter<global::ObmeLor.Core.Document>?> filter, Func<string?>? filename = null)
        : base(host, filter, filename)
    {
    }
}

public class DocumentShell : Shell<DocumentModel, global::ObmeLor.Core.Document>
{
    public string FileName
    {
        get => Get<string>()!;
        set => Set(value);
    }

    public byte[] Data
    {
        get => Get<byte[]>()!;
        set => Set(value);
    }

    public string CRC
    {
        get => Get<string>()!;
        set => Set(value);
    }

    public DateTime TimeStamp
    {
        get => Get<DateTime>();
        set => Set(value);
    }
    
    protected override void ConfigureColumns(ShellColumns<DocumentModel, global::ObmeLor.Core.Document> columns)
    {
        columns.Map("FileName", x => x.FileName)
            .Map("Data", x => x.Data)
            .Map("CRC", x => x.CRC)
            .Map("TimeStamp", x => x.TimeStamp);
    }
}
