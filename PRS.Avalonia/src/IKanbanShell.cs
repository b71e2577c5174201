/*
 * Shell contract for one kanban card, typed to Kanban and usable as a lookup. It carries number,
 * title, type, status, due and completed dates, description, summary, notes, employee and manager,
 * and job and equipment links, each ID paired with its display text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia;

public interface IKanbanShell : IShell, INotifyPropertyChanged, IShell<Kanban>, ILookupShell
{
    public int Number { get; }
    public string Title { get; set; }
    public Guid TypeID { get; set; }
    public string TypeName { get; set; }
    public KanbanStatus Status { get; set; }
    public DateTime Completed { get; set; }
    public DateTime DueDate { get; set; }
    public string Description { get; set; }
    public string Summary { get; set; }
    public IList<string> Notes { get; set; }
    public Guid EmployeeID { get; set; }
    public string EmployeeName { get; set; }
    public Guid ManagerID { get; set; }
    public string ManagerName { get; set; }
    /// <summary>
    /// Attachments is a plain int rather than a list, and like Number and Locked it has no setter.
    /// </summary>
    public int Attachments { get; }
    public bool Locked { get; }
    public Guid JobID { get; set; }
    public string JobNumber { get; set; }
    public string JobName { get; set; }
    public Guid EquipmentID { get; set; }
    public string EquipmentDescription { get; set; }

}
