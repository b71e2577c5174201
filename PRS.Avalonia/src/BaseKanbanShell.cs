/*
 * Exposes a kanban record as typed properties over a model of type TModel, each reading or writing
 * one column through the base Get and Set, with ConfigureColumns binding every such name to a path
 * on the kanban entity or its linked type, employee, manager, job, equipment and priority. Saving
 * writes the kanban first, then updates its subscriber set for the current assignee and manager.
 * The lookup and text-search members build their strings from the same column-backed values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Controls;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// Subclasses fix TModel to a concrete model, and the constraint requires that model to implement
/// IKanbanModel.
/// </summary>
public abstract class BaseKanbanShell<TModel>
    : Shell<TModel, Kanban>, IKanbanShell
        where TModel : IKanbanModel
{
    
    /// <summary>
    /// A plain auto-property with no Map entry, so its value lives only on this shell instance and
    /// is never read from or written to the kanban columns.
    /// </summary>
    public bool LookupSelected { get; set; }

    /// <summary>
    /// Number, Attachments and Locked have getters only, so they show column values but cannot be
    /// changed through this shell.
    /// </summary>
    public int Number => Get<int>();

    public string Title
    {
        get => Get<string>();
        set => Set(value);
    }

    public Guid TypeID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string TypeName
    {
        get => Get<string>();
        set => Set(value);
    }

    public KanbanStatus Status
    {
        get => Get<KanbanStatus>();
        set => Set(value);
    }

    public DateTime Completed
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    public DateTime DueDate
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    public string Description
    {
        get => Get<string>();
        set => Set(value);
    }

    public string Summary
    {
        get => Get<string>();
        set => Set(value);
    }

    public IList<string> Notes
    {
        // The Notes column is read as a string array and handed out through the IList interface;
        // the setter passes the list to Set as given.
        get => Get<string[]>();
        set => Set(value);
    }

    public Guid EmployeeID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string EmployeeName
    {
        get => Get<string>();
        set => Set(value);
    }

    public Guid ManagerID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string ManagerName
    {
        get => Get<string>();
        set => Set(value);
    }

    public int Attachments => Get<int>();
    public bool Locked => Get<bool>();

    public Guid JobID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string JobNumber
    {
        get => Get<string>();
        set => Set(value);
    }

    public string JobName
    {
        get => Get<string>();
        set => Set(value);
    }

    public Guid EquipmentID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string EquipmentDescription
    {
        get => Get<string>();
        set => Set(value);
    }

    public string PriorityColour
    {
        get => Get<string>();
        set => Set(value);
    }

    /// <summary>
    /// Saves the kanban through the base class, then builds a subscriber set for this kanban's ID,
    /// ensures EmployeeID is recorded as assignee and ManagerID as manager, and saves that set.
    /// Because the subscriber step runs only after base.Save returns, an exception from the base
    /// save leaves the subscribers untouched.
    /// </summary>
    public override void Save(string auditmessage)
    {
        base.Save(auditmessage);
        var subscribers = new ClientKanbanSubscriberSet(new Guid[] { ID });
        subscribers.EnsureAssignee(ID, EmployeeID);
        subscribers.EnsureManager(ID, ManagerID);
        subscribers.Save(false);
    }

    /// <summary>
    /// Each property name must match a Map entry here, or Get and Set have no column to read or
    /// write.
    /// </summary>
    protected override void ConfigureColumns(ShellColumns<TModel, Kanban> columns)
    {
        // Several entries reach through links rather than the kanban row, for example TypeName
        // reads Type.Description, EmployeeName reads Employee.Name and PriorityColour reads
        // Priority.Colour.
        columns
            .Map(nameof(Number), x => x.Number)
            .Map(nameof(Title), x => x.Title)
            .Map(nameof(TypeID), x => x.Type.ID)
            .Map(nameof(TypeName), x => x.Type.Description)
            .Map(nameof(Status), x => x.Status)
            .Map(nameof(DueDate), x => x.DueDate)
            .Map(nameof(Completed), x => x.Completed)
            .Map(nameof(Description), x => x.Description)
            .Map(nameof(Summary), x => x.Summary)
            .Map(nameof(Notes), x => x.Notes)
            .Map(nameof(EmployeeID), x => x.Employee.ID)
            .Map(nameof(EmployeeName), x => x.Employee.Name)
            .Map(nameof(ManagerID), x => x.Manager.ID)
            .Map(nameof(ManagerName), x => x.Manager.Name)
            .Map(nameof(Attachments), x => x.Attachments)
            .Map(nameof(Locked), x => x.Locked)
            .Map(nameof(JobID), x => x.Job.ID)
            .Map(nameof(JobNumber), x => x.Job.JobNumber)
            .Map(nameof(JobName), x => x.Job.Name)
            .Map(nameof(EquipmentID), x => x.Equipment.ID)
            .Map(nameof(EquipmentDescription), x => x.Equipment.Description)
            .Map(nameof(PriorityColour), x => x.Priority.Colour)
            ;
    }

    /// <summary>
    /// A kanban with Number 42 and Title "Fix pump" gives LookupCode "42" and LookupDescription
    /// "Fix pump".
    /// </summary>
    public string LookupCode => Number.ToString(); 
    public string LookupDescription => Title;

    /// <summary>
    /// Returns seven values in a fixed order; Number goes through ToString, so 42 becomes "42", and
    /// the string fields are passed as they stand, including any that are null.
    /// </summary>
    public override string[] TextSearchValues()
    {
        return new string[]
        {
            Summary, Number.ToString(), Title, TypeName, ManagerName, JobNumber, JobName
        };
    }
}
