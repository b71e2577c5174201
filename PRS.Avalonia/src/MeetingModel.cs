using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;
using System;

namespace PRS.Avalonia
{
    /// <summary>
    /// A Model for dealing with a generic meeting.
    /// </summary>
    public class MeetingModel : CoreRepository<MeetingModel, MeetingShell, Assignment>
    {
        /// <summary>
        /// Constructs an MeetingModel model.
        /// </summary>
        /// <param name="host">The view model that "owns" this model.</param>
        /// <param name="filter">Used to filter the models.</param>
        public MeetingModel(IModelHost host, Func<Filter<Assignment>>? filter) : base(host, filter)
        {
        }
    }

    /// <summary>
    /// A meeting is reached through the Assignment record, so each shell is one attendee's view of
    /// the meeting.
    /// </summary>
    public class MeetingShell : Shell<MeetingModel, Assignment>
    {
        public Guid MeetingID => Get<Guid>();
        public int Number => Get<int>();
        public string Title => Get<string>();
        public string Description => Get<string>();
        /// <summary>
        /// Date holds the day only, while Start and Finish hold the times within that day.
        /// </summary>
        public DateTime Date => Get<DateTime>();
        public TimeSpan Start => Get<TimeSpan>();
        public TimeSpan Finish => Get<TimeSpan>();
        /// <summary>
        /// RSVP is the only settable property, because it belongs to the Assignment rather than to
        /// the linked meeting.
        /// </summary>
        public DateTime RSVP
        {
            get => Get<DateTime>();
            set => Set(value);
        }
        /// <summary>
        /// Configures how columns in the MeetingModel map to the properties in the MeetingShell
        /// </summary>
        /// <param name="columns">The column maps to configure</param>
        protected override void ConfigureColumns(ShellColumns<MeetingModel, Assignment> columns)
        {
            // Every column except RSVP reads through Meeting.Link, so editing them here would not
            // reach the meeting itself.
            columns
               .Map(nameof(MeetingID), x => x.Meeting.Link.ID)
               .Map(nameof(Number), x => x.Meeting.Link.Number)
               .Map(nameof(Title), x => x.Meeting.Link.Title)
               .Map(nameof(Description), x => x.Meeting.Link.Description)
               .Map(nameof(Date), x => x.Meeting.Link.Date)
               .Map(nameof(Start), x => x.Meeting.Link.Time.Start)
               .Map(nameof(Finish), x => x.Meeting.Link.Time.Finish)
               .Map(nameof(RSVP), x => x.Meeting.RSVP);
        }

        public MeetingShell()
        {
        }
    }
}
