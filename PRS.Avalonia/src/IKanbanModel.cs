/*
 * Repository contract for kanban data that exposes its items as an IKanbanShell array, is
 * enumerable and raises property-change notifications.
 */
using System.Collections;
using System.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ReactiveUI;

namespace PRS.Avalonia;

public interface IKanbanModel : ICoreRepository, INotifyPropertyChanged, IEnumerable
{
    public IKanbanShell[] Items { get; }

}
