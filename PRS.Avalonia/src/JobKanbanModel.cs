/*
 * Kanban repository for job kanbans; through BaseKanbanModel, new items start Open.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class JobKanbanModel : BaseKanbanModel<JobKanbanModel, JobKanbanShell>
{
    public JobKanbanModel(IModelHost host, Func<Filter<Kanban>> filter) : base(host, filter)
    {
    }
}
