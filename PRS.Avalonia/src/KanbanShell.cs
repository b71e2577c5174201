/*
 * Concrete kanban shell whose Save only calls the base, so subscribers are still updated after
 * each save.
 */
using Avalonia.Controls;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class KanbanShell : BaseKanbanShell<KanbanModel>
{
    public override void Save(string auditmessage)
    {
        base.Save(auditmessage);
    }
}
