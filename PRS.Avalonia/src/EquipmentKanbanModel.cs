/*
 * Kanban repository for equipment that filters Kanban rows and passes the host, filter and
 * optional file name to its base.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

#nullable enable

namespace PRS.Avalonia;

public class EquipmentKanbanModel : BaseKanbanModel<EquipmentKanbanModel, EquipmentKanbanShell>
{
    public EquipmentKanbanModel(IModelHost host, Func<Filter<Kanban>?> filter, Func<string?>? filename = null) : base(host, filter, filename)
    {
    }
}
