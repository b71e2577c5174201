/*
 * Represents one status column of a board, holding its tasks and a per-job summary of them. Count
 * and hour totals are computed on demand, and any change to Tasks raises notifications for Tasks,
 * NumTasks and NumHours.
 */
using Selnoto.Classes;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrivaTor;

public class TasksByStatusColumn : INotifyPropertyChanged
{
    public KanbanStatus Status { get; }

    public string Title { get; }

    public int NumTasks => Tasks.Count;

    /// <summary>
    /// Sums estimated hours across the column's tasks on each read.
    /// </summary>
    public double NumHours => Tasks.Sum(x => x.EstimatedTime.TotalHours);
    
    /// <summary>
    /// Projects is not refreshed by changes to Tasks; callers must invoke this after editing the
    /// list.
    /// </summary>
    public void RebuildProjects()
    {
        TaskProjectModel.Rebuild(Projects, Tasks);
    }

    public ObservableCollection<TaskModel> Tasks { get; }  = new();
    
    public ObservableCollection<TaskProjectModel> Projects { get; } = new();


    public TasksByStatusColumn(KanbanStatus status, string title)
    {
        Status = status;
        Title = title;
        
        Tasks.CollectionChanged += Tasks_CollectionChanged;
    }

    private void Tasks_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(Tasks));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // Changing Tasks also announces the two totals derived from it; their own calls do not
        // recurse further.
        if (name == nameof(Tasks))
        {
            OnPropertyChanged(nameof(NumTasks));
            OnPropertyChanged(nameof(NumHours));
        }
    }
}
