using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{

    /// <summary>
    /// Represents a link between a meeting and an attendee and whether they have acknowledged their attendance (RSVP) and if they are one of the admins for the meeting
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Meeting>),CanEdit = typeof(CanEdit<Meeting>), CanDelete = typeof(CanEdit<Meeting>))]
    public class MeetingDetails : EnclosedEntity
    {
        /// <summary>
        /// A link to the meeting in the system
        /// </summary>
        public MeetingLink Link
        {
            get { return GetValue<MeetingLink>(nameof(Link)); }
            set
            {
                if (Equals(Link, value))
                    return;
                var pLink = Link;
                SetValue(nameof(Link), value);
                OnPropertyChanged(nameof(Link), pLink, Link);
            }
        }

        /// <summary>
        /// Timestamp for when the attendee has acknowledged their attendance (RSVP).
        /// </summary>
        public DateTime RSVP
        {
            get { return GetValue<DateTime>(nameof(RSVP)); }
            set
            {
                // A default DateTime here means the attendee has not yet acknowledged; any real
                // timestamp counts as an RSVP.
                if (RSVP == value)
                    return;
                var pRSVP = RSVP;
                SetValue(nameof(RSVP), value);
                OnPropertyChanged(nameof(RSVP), pRSVP, RSVP);
            }
        }
        
        /// <summary>
        /// Whether the attendee has editing rights for the meeting or not.
        /// </summary>
        public bool IsAdmin
        {
            get { return GetValue<bool>(nameof(IsAdmin)); }
            set
            {
                // Only a change of admin flag raises a property change, so setting the same value
                // leaves the record clean.
                if (IsAdmin == value) 
                    return;
                var pIsAdmin = IsAdmin;
                SetValue(nameof(IsAdmin), value);
                OnPropertyChanged(nameof(IsAdmin), pIsAdmin, IsAdmin);
            }
        }
    }
}
