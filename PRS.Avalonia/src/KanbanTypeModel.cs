/*
 * Repository of kanban types, forwarding host, filter and optional file name to the core
 * repository.
 */
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class KanbanTypeModel : CoreRepository<KanbanTypeModel, KanbanTypeShell, KanbanType>
{
    public KanbanTypeModel(IModelHost host, Func<Filter<KanbanType>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }
}
