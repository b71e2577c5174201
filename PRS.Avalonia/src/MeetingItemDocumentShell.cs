/*
 * Gives read-only access to the ID and file name of the document linked to each
 * MeetingItemDocument, both read through its Document link in ConfigureColumns.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class MeetingItemDocumentShell : Shell<MeetingItemDocumentModel, MeetingItemDocument>
{
    public Guid DocumentID => Get<Guid>();

    public string FileName => Get<string>();

    protected override void ConfigureColumns(ShellColumns<MeetingItemDocumentModel, MeetingItemDocument> columns)
    {
        columns
            .Map(nameof(DocumentID), x => x.Document.ID)
            .Map(nameof(FileName), x => x.Document.FileName);
    }
}
