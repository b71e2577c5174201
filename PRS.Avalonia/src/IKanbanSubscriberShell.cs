/*
 * Extends the kanban shell with three read-only role flags: manager, employee and observer.
 */
using Selnoto.Classes;
using ObmeLor.Avalonia;

namespace PRS.Avalonia;

public interface IKanbanSubscriberShell : IKanbanShell, IShell<Kanban>, ILookupShell
{
    public bool IsManager { get; }
    public bool IsEmployee { get; }
    public bool IsObserver { get; }
    
}
