/*
 * Shows the kanban linked to a MeetingItemKanban record as read-only values, each read through the
 * record's Kanban link, so the values come from the kanban rather than from the link row.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class MeetingItemKanbanShell : Shell<MeetingItemKanbanModel, MeetingItemKanban>
{
    public Guid KanbanID => Get<Guid>();
    public int Number => Get<int>();

    public string Title => Get<string>();

    public string Summary => Get<string>();

    public string Employee => Get<string>();

    public KanbanStatus Status => Get<KanbanStatus>();

    public DateTime Due => Get<DateTime>();


    /// <summary>
    /// Two names differ from the kanban fields they read: Employee takes Kanban.Employee.Name and
    /// Due takes Kanban.DueDate.
    /// </summary>
    protected override void ConfigureColumns(ShellColumns<MeetingItemKanbanModel, MeetingItemKanban> columns)
    {
        columns
            .Map(nameof(KanbanID), x => x.Kanban.ID)
            .Map(nameof(Number), x => x.Kanban.Number)
            .Map(nameof(Title), x => x.Kanban.Title)
            .Map(nameof(Summary), x => x.Kanban.Summary)
            .Map(nameof(Employee), x => x.Kanban.Employee.Name)
            .Map(nameof(Status), x => x.Kanban.Status)
            .Map(nameof(Due), x => x.Kanban.DueDate)
            ;
    }
}
