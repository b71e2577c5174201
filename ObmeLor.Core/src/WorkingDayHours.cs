/*
 * Holds one day's working status and its start and end times, and rebuilds a week of them from a
 * serialized string. Setters return early on unchanged values and otherwise raise a change event
 * with the old and new values.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Core
{
    public class WorkingDayHours : EnclosedEntity
    {

        private bool _isWorkingDay;
        [EditorSequence(1)]
        public bool IsWorkingDay
        {
            get
            {
                return _isWorkingDay;
            }
            set
            {
                WorkingDayHours item = this;
                if (_isWorkingDay == value)
                    return;
                object before = item.IsWorkingDay;
                _isWorkingDay = value;
                object after = item.IsWorkingDay;
                item.OnPropertyChanged("IsWorkingDay", before, after);
            }
        }

        private TimeSpan _startTime;
        [EditorSequence(2)]
        [TimeOfDayEditor]
        public TimeSpan StartTime
        {
            get
            {
                return _startTime;
            }
            set
            {
                WorkingDayHours item = this;
                if (TimeSpan.Equals(_startTime, value))
                    return;
                object before = item.StartTime;
                _startTime = value;
                object after = item.StartTime;
                item.OnPropertyChanged(nameof(StartTime), before, after);
            }
        }

        private TimeSpan _endTime;
        [EditorSequence(2)]
        [TimeOfDayEditor]
        public TimeSpan EndTime
        {
            get
            {
                return _endTime;
            }
            set
            {
                WorkingDayHours item = this;
                if (TimeSpan.Equals(_endTime, value))
                    return;
                object before = item.EndTime;
                _endTime = value;
                object after = item.EndTime;
                item.OnPropertyChanged(nameof(EndTime), before, after);
            }
        }

        public static List<WorkingDayHours> Deserialize(string workingDays)
        {
            // If deserialization yields null, an empty list is used instead, and the loop below
            // fills it with a full default week.
            var result = Serialization.Deserialize<List<WorkingDayHours>>(workingDays, false) ?? new List<WorkingDayHours>();
            // Pads the list to seven entries, using the current count as the DayOfWeek index
            // (Sunday is 0, Saturday is 6). For example, with two stored entries, Tuesday to
            // Friday are added as 9:00 to 17:00 working days and Saturday as a non-working day. A
            // list of seven or more is returned unchanged.
            while (result.Count < 7)
            {
                var day = (DayOfWeek)result.Count;
                switch (day)
                {
                    case DayOfWeek.Sunday:
                    case DayOfWeek.Saturday:
                        // Weekend days get no times, so StartTime and EndTime stay at their
                        // default of zero.
                        result.Add(new WorkingDayHours() { IsWorkingDay = false });
                        break;
                    default:
                        result.Add(new WorkingDayHours() { IsWorkingDay = true, StartTime = TimeSpan.FromHours(9), EndTime = TimeSpan.FromHours(17) });
                        break;
                }
            }
            return result;
        }
    
    }
}
