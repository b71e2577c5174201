/*
 * Repository of Assignment records for meeting attendees, built from only a host and filter.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class MeetingAttendeeModel : CoreRepository<MeetingAttendeeModel, MeetingAttendeeShell, Assignment>
{
    public MeetingAttendeeModel(IModelHost host, System.Func<Filter<Assignment>> filter) : base(host, filter)
    {
    }
}
