/*
 * Holds, for each kanban card layout, a set of switches for which card fields are shown, and
 * raises change notifications so bound views update. KanbanCardFieldSet keeps one bool per field,
 * and KanbanCardFields keeps three shared instances, one per layout. KanbanCardFields.Apply reads
 * the three string-to-bool maps of a KanbanViewTemplate and pushes each into its instance. In each
 * map the keys are property names. A key that is missing takes the field's default.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selnoto.Classes;

namespace PrivaTor;

public class KanbanCardFieldSet : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter passes no argument and
    /// the event names the property that changed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }


    private bool _employeeImage = true;

    public bool EmployeeImage
    {
        get => _employeeImage;
        set
        {
            // No equality check is made, so assigning the same value still raises PropertyChanged.
            _employeeImage = value;
            OnPropertyChanged();
        }
    }

    private bool _taskType = true;

    public bool TaskType
    {
        get => _taskType;
        set
        {
            _taskType = value;
            OnPropertyChanged();
        }
    }

    private bool _attachments = true;

    public bool Attachments
    {
        get => _attachments;
        set
        {
            _attachments = value;
            OnPropertyChanged();
        }
    }

    private bool _dueDate = true;

    public bool DueDate
    {
        get => _dueDate;
        set
        {
            _dueDate = value;
            OnPropertyChanged();
        }
    }

    private bool _description = true;

    public bool Description
    {
        get => _description;
        set
        {
            _description = value;
            OnPropertyChanged();
        }
    }

    private bool _assignedTo = true;

    public bool AssignedTo
    {
        get => _assignedTo;
        set
        {
            _assignedTo = value;
            OnPropertyChanged();
        }
    }

    private bool _manager = true;

    public bool Manager
    {
        get => _manager;
        set
        {
            _manager = value;
            OnPropertyChanged();
        }
    }

    private bool _project = true;

    public bool Project
    {
        get => _project;
        set
        {
            _project = value;
            OnPropertyChanged();
        }
    }

    private bool _locked = true;

    public bool Locked
    {
        get => _locked;
        set
        {
            _locked = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// This is the only field hidden by default; Apply keeps the same default of false.
    /// </summary>
    private bool _estimatedTime = false;

    public bool EstimatedTime
    {
        get => _estimatedTime;
        set
        {
            _estimatedTime = value;
            OnPropertyChanged();
        }
    }

    // Project card fields
    private bool _projectHours = true;

    public bool ProjectHours
    {
        get => _projectHours;
        set
        {
            _projectHours = value;
            OnPropertyChanged();
        }
    }

    private bool _projectTaskCount = true;

    public bool ProjectTaskCount
    {
        get => _projectTaskCount;
        set
        {
            _projectTaskCount = value;
            OnPropertyChanged();
        }
    }

    private bool _projectDueDateBar = true;

    public bool ProjectDueDateBar
    {
        get => _projectDueDateBar;
        set
        {
            _projectDueDateBar = value;
            OnPropertyChanged();
        }
    }
    
    /// <summary>
    /// A null config becomes an empty dictionary, so every field falls back to its default instead
    /// of throwing. Every setter runs, so one call raises thirteen PropertyChanged events even when
    /// nothing changes. For example, a map holding only DueDate=false and EstimatedTime=true hides
    /// the due date, shows estimated time and resets the other eleven fields to true.
    /// </summary>
    public void Apply(IReadOnlyDictionary<string, bool> config)
    {
        config ??= new Dictionary<string, bool>();

        EmployeeImage = Get(config, nameof(EmployeeImage), true);
        TaskType = Get(config, nameof(TaskType), true);
        Attachments = Get(config, nameof(Attachments), true);
        DueDate = Get(config, nameof(DueDate), true);
        Description = Get(config, nameof(Description), true);
        AssignedTo = Get(config, nameof(AssignedTo), true);
        Manager = Get(config, nameof(Manager), true);
        Project = Get(config, nameof(Project), true);
        Locked = Get(config, nameof(Locked), true);
        EstimatedTime = Get(config, nameof(EstimatedTime), false);

        ProjectHours = Get(config, nameof(ProjectHours), true);
        ProjectTaskCount = Get(config, nameof(ProjectTaskCount), true);
        ProjectDueDateBar = Get(config, nameof(ProjectDueDateBar), true);
    }

    /// <summary>
    /// Keys are looked up as stored, so a key in a different case from the property name is not
    /// matched and its default applies.
    /// </summary>
    private static bool Get(IReadOnlyDictionary<string, bool> config, string key, bool fallback) =>
        config.TryGetValue(key, out var value) ? value : fallback;
}

/// <summary>
/// These instances are static and shared, so applying a template changes every view bound to them
/// at once.
/// </summary>
public static class KanbanCardFields
{
    public static KanbanCardFieldSet Full { get; } = new();
    public static KanbanCardFieldSet Compact { get; } = new();
    public static KanbanCardFieldSet ByProject { get; } = new();

    /// <summary>
    /// The template must not be null. Each of its three maps may be null, which restores that
    /// layout's defaults.
    /// </summary>
    public static void Apply(KanbanViewTemplate template)
    {
        Full.Apply(template.FullCardFields);
        Compact.Apply(template.CompactCardFields);
        ByProject.Apply(template.ByProjectCardFields);
    }
}
