/*
 * Kanban shell bound to the equipment kanban model, adding nothing.
 */
using Selnoto.Classes;

#nullable enable

namespace PRS.Avalonia;

public class EquipmentKanbanShell : BaseKanbanShell<EquipmentKanbanModel>
{
}
