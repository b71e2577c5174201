/*
 * After a meeting is saved with a changed date, time, title, description or activity, every
 * assignment linked to it is rewritten to match. Assignments are loaded with exactly the columns
 * that are overwritten, and only those that differ afterwards are saved, in one batch.
 */
using System.Linq;
using System.Net.Mail;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace Selnoto.Stores;

class MeetingStore : BaseStore<Meeting>
{
    private void UpdateAssignments(Meeting meeting)
    {
        // A change to any other field, or no change at all, returns here before the assignments
        // are queried.
        if (!(
            meeting.HasOriginalValue(x => x.Date) ||
            meeting.HasOriginalValue(x => x.Time.Start) ||
            meeting.HasOriginalValue(x => x.Time.Duration) ||
            meeting.HasOriginalValue(x => x.Time.Finish) ||
            meeting.HasOriginalValue(x => x.Title) ||
            meeting.HasOriginalValue(x => x.Description) ||
            meeting.HasOriginalValue(x => x.Activity.ID)
        )) return;
        var assignments = Provider.Query<Assignment>(
            Filter<Assignment>.Where(x => x.Meeting.Link.ID).IsEqualTo(meeting.ID),
            Columns.None<Assignment>()
                .Add(x => x.ID)
                .Add(x => x.Title)
                .Add(x => x.Description)
                .Add(x => x.Date)
                .Add(x => x.Booked.Start)
                .Add(x => x.Booked.Finish)
                .Add(x => x.Booked.Duration)
                .Add(x => x.Activity.ID)
        ).Rows.Select(x => x.ToObject<Assignment>()).ToArray();
        foreach (var assignment in assignments)
        {
            assignment.Date = meeting.Date;
            assignment.Booked.Start = meeting.Time.Start;
            assignment.Booked.Duration = meeting.Time.Duration;
            assignment.Booked.Finish = meeting.Time.Finish;
            assignment.Activity.ID = meeting.Activity.ID;
            assignment.Title = meeting.Title;
            assignment.Description = meeting.Description;
        }
        // Assignments that already match the meeting report no change and are left out, and if
        // none changed, no save is made.
        var changed = assignments.Where(x => x.IsChanged()).ToArray();
        if (changed.Any())
        {
            Provider.Save(changed);
        }
    }

    protected override void AfterSave(Meeting entity)
    {
        base.AfterSave(entity);
        UpdateAssignments(entity);
    }
}
