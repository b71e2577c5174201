/*
 * Shows an assignment as a meeting attendee: the employee's name, read-only, and an RSVP date that
 * is read and written through the linked meeting's RSVP column.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class MeetingAttendeeShell : Shell<MeetingAttendeeModel, Assignment>
{
    public string Attendee => Get<string>();
    
    public DateTime RSVP
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    protected override void ConfigureColumns(ShellColumns<MeetingAttendeeModel, Assignment> columns)
    {
        columns
            .Map(nameof(Attendee), x => x.Employee.Name)
            .Map(nameof(RSVP), x => x.Meeting.RSVP);
    }
}
