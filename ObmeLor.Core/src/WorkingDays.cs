/*
 * Holds a week as seven separately settable WorkingDayHours references, one per day. Replacing a
 * reference raises a change event with the old and new reference. The fields start null, so a new
 * instance has no days filled in until each one is assigned, and the defaults from
 * WorkingDayHours.Deserialize are not applied here.
 */
using System;

namespace ObmeLor.Core
{
    public class WorkingDays : BaseObject
    {
        private WorkingDayHours _sunday;
        public WorkingDayHours Sunday
        {
            get
            {
                return _sunday;
            }
            set
            {
                WorkingDays item = this;
                // object.Equals treats two nulls or the same reference as equal, and otherwise
                // defers to the stored object's Equals. Assigning the instance already held
                // therefore raises no event.
                if (object.Equals(_sunday, value))
                    return;
                // Before and after are read back through the getter, so the event reports exactly
                // what the property returned on each side of the change.
                object before = item.Sunday;
                // Edits made inside the held WorkingDayHours do not pass through this setter; that
                // object's own setters raise their events instead.
                _sunday = value;
                object after = item.Sunday;
                item.OnPropertyChanged("Sunday", before, after);
            }
        }

        private WorkingDayHours _monday;
        /// <summary>
        /// In the list built by WorkingDayHours.Deserialize, Monday is at index 1, matching
        /// DayOfWeek.Monday. This class does not convert between that list and these properties.
        /// </summary>
        public WorkingDayHours Monday
        {
            get
            {
                return _monday;
            }
            set
            {
                WorkingDays item = this;
                if (object.Equals(_monday, value))
                    return;
                object before = item.Monday;
                _monday = value;
                object after = item.Monday;
                item.OnPropertyChanged("Monday", before, after);
            }
        }

        private WorkingDayHours _tuesday;
        public WorkingDayHours Tuesday
        {
            get
            {
                return _tuesday;
            }
            set
            {
                WorkingDays item = this;
                if (object.Equals(_tuesday, value))
                    return;
                object before = item.Tuesday;
                _tuesday = value;
                object after = item.Tuesday;
                item.OnPropertyChanged("Tuesday", before, after);
            }
        }

        private WorkingDayHours _wednesday;
        public WorkingDayHours Wednesday
        {
            get
            {
                return _wednesday;
            }
            set
            {
                WorkingDays item = this;
                if (object.Equals(_wednesday, value))
                    return;
                object before = item.Wednesday;
                _wednesday = value;
                object after = item.Wednesday;
                item.OnPropertyChanged("Wednesday", before, after);
            }
        }

        private WorkingDayHours _thursday;
        public WorkingDayHours Thursday
        {
            get
            {
                return _thursday;
            }
            set
            {
                WorkingDays item = this;
                if (object.Equals(_thursday, value))
                    return;
                object before = item.Thursday;
                _thursday = value;
                object after = item.Thursday;
                item.OnPropertyChanged("Thursday", before, after);
            }
        }

        private WorkingDayHours _friday;
        public WorkingDayHours Friday
        {
            get
            {
                return _friday;
            }
            set
            {
                WorkingDays item = this;
                if (object.Equals(_friday, value))
                    return;
                object before = item.Friday;
                _friday = value;
                object after = item.Friday;
                item.OnPropertyChanged("Friday", before, after);
            }
        }

        private WorkingDayHours _saturday;
        /// <summary>
        /// Deserialize makes Saturday, like Sunday, a non-working day by default, whereas this
        /// property starts null.
        /// </summary>
        public WorkingDayHours Saturday
        {
            get
            {
                return _saturday;
            }
            set
            {
                WorkingDays item = this;
                if (object.Equals(_saturday, value))
                    return;
                object before = item.Saturday;
                _saturday = value;
                object after = item.Saturday;
                item.OnPropertyChanged("Saturday", before, after);
            }
        }
    }
}
