/*
 * Wraps a meeting row: the constructor copies the meeting's own fields, its time block and its
 * activity's ID, code, description and color from a CoreRow, and GetColumns lists exactly those
 * columns. Identity, number, title, description, start, finish and activity ID have setters, while
 * date, duration and the other activity fields are fixed at construction.
 */
using Selnoto.Classes;

using ObmeLor.Core;

using System;

namespace PrivaTor;

public class MeetingModel : Model<MeetingModel, Selnoto.Classes.Meeting>
{
    public Guid MeetingID { get; set; }

    public int Number { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public DateTime Date { get; }

    public TimeSpan Start { get; set; }

    public TimeSpan Finish { get; set; }

    public TimeSpan Duration { get; }

    public Guid ActivityID { get; set; }

    public string ActivityCode { get; }

    public string ActivityDescription { get; }

    public string Color { get; }

    public MeetingModel(CoreRow row) : base(row)
    {
        // Reads the same x.ID as the base ID property, so MeetingID starts equal to ID but can be
        // reassigned on its own.
        this.MeetingID = this.Get(x => x.ID);
        this.Number = this.Get(x => x.Number);
        this.Title = this.Get(x => x.Title);
        this.Description = this.Get(x => x.Description);
        this.Date = this.Get(x => x.Date);
        this.Start = this.Get(x => x.Time.Start);
        this.Finish = this.Get(x => x.Time.Finish);
        // Duration is taken from the row as stored, not worked out here from Start and Finish.
        this.Duration = this.Get(x => x.Time.Duration);
        this.ActivityID = this.Get(x => x.Activity.ID);
        this.ActivityCode = this.Get(x => x.Activity.Code);
        this.ActivityDescription = this.Get(x => x.Activity.Description);
        this.Color = this.Get(x => x.Activity.Color);
    }

    public override Columns<Selnoto.Classes.Meeting> GetColumns()
    {
        return ObmeLor.Core.Columns.None<Selnoto.Classes.Meeting>()
            .Add(x => x.ID)
            .Add(x => x.Number)
            .Add(x => x.Title)
            .Add(x => x.Description)
            .Add(x => x.Date)
            .Add(x => x.Time.Start)
            .Add(x => x.Time.Duration)
            .Add(x => x.Time.Finish)
            .Add(x => x.Activity.ID)
            .Add(x => x.Activity.Code)
            .Add(x => x.Activity.Description)
            .Add(x => x.Activity.Color);
    }
}
