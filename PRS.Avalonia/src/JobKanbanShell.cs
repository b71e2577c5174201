/*
 * Kanban shell bound to JobKanbanModel, inheriting everything from BaseKanbanShell.
 */
using ObmeLor.Avalonia;

using Selnoto.Classes;

namespace PRS.Avalonia;

public class JobKanbanShell : BaseKanbanShell<JobKanbanModel>
{
}
