/*
 * Ties KanbanModel to KanbanShell through BaseKanbanModel and forwards host, filter and optional
 * file name unchanged.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class KanbanModel : BaseKanbanModel<KanbanModel, KanbanShell>
{
    public KanbanModel(IModelHost host, Func<Filter<Kanban>> filter, Func<string> filename = null) : base(host, filter, filename)
    {
    }
}
