/*
 * Repository of kanban document links, forwarding host, filter and optional file name to the core
 * repository.
 */
using System;

using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class KanbanDocumentModel : CoreRepository<KanbanDocumentModel, KanbanDocumentShell, KanbanDocument>
{
    public KanbanDocumentModel(IModelHost host, Func<Filter<KanbanDocument>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }
}
