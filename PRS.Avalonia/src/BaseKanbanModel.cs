/*
 * Shared repository base for kanban models: it exposes its shells through IKanbanModel as an array
 * and makes each item it creates start with an Open status.
 */
using System;
using System.Linq;

using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia;

public abstract class BaseKanbanModel<TModel, TShell> : CoreRepository<TModel, TShell, Kanban>, IKanbanModel where TShell : Shell<TModel, Kanban>, IKanbanShell, new () where TModel: CoreRepository<TModel, TShell, Kanban>
{
    protected BaseKanbanModel(IModelHost host, Func<Filter<Kanban>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }

    IKanbanShell[] IKanbanModel.Items => Items.OfType<IKanbanShell>().ToArray();
    
    public override TShell CreateItem()
    {
        var item = base.CreateItem();
        // Set after the base builds the shell, so callers get it already Open.
        item.Status = KanbanStatus.Open;
        return item;
    }
}
