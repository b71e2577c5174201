/*
 * Holds a time block as a start time of day, a duration and a finish time of day. Each setter
 * returns early on an equal value and otherwise goes through SetValue and OnPropertyChanged.
 * DoPropertyChanged then keeps the three values consistent: it recomputes Duration when Start or
 * Finish changes, and Finish when Duration changes.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    public class TimeBlock : EnclosedEntity
    {
        private TimeSpan _start;
        [EditorSequence(1)]
        [LoggableProperty(Format = "HH\\:mm")]
        [TimeOfDayEditor]
        public TimeSpan Start
        {
            get => GetValue(nameof(Start), ref _start);
            set
            {
                if (_start == value)
                    return;
                var before = Start;
                if (SetValue(nameof(Start), ref _start, value))
                {
                    OnPropertyChanged("Start", before, Start);
                }
            }
        }
        private TimeSpan _duration;
        [EditorSequence(2)]
        [DurationEditor(Summary = Summary.Show)]
        public TimeSpan Duration
        {
            get => GetValue(nameof(Duration), ref _duration);
            set
            {
                if (_duration == value)
                    return;
                var before = Duration;
                if (SetValue(nameof(Duration), ref _duration, value))
                {
                    OnPropertyChanged("Duration", before, Duration);
                }
            }
        }

        private TimeSpan _finish;
        [EditorSequence(3)]
        [LoggableProperty(Format = "HH\\:mm")]
        [TimeOfDayEditor]
        public TimeSpan Finish
        {
            get => GetValue(nameof(Finish), ref _finish);
            set
            {
                if (_finish == value)
                    return;
                var before = Finish;
                if (SetValue(nameof(Finish), ref _finish, value))
                {
                    OnPropertyChanged("Finish", before, Finish);
                }
            }
        }
        /// <summary>
        /// Set while DoPropertyChanged writes a dependent property, so the nested change it
        /// triggers returns early instead of recomputing again.
        /// </summary>
        private bool bChanging = false;

        protected override void DoPropertyChanged(string name, object before, object after)
        {
            // The base handler runs first, before the guard, so it also runs for nested changes.
            base.DoPropertyChanged(name, before, after);
            if (bChanging)
                return;
            bChanging = true;
            // If Start becomes 09:00 with Finish at 17:00, Duration becomes 08:00. If Finish
            // becomes 08:00 with Start at 09:00, Duration is clamped to zero. If Duration becomes
            // 02:30 with Start at 09:00, Finish becomes 11:30. Finish is not wrapped at midnight,
            // so 22:00 plus 04:00 gives one day and two hours.
            if (string.Equals(name, "Start"))
                Duration = (Finish > (TimeSpan)after ? Finish.Subtract((TimeSpan)after) : new TimeSpan());
            else if (string.Equals(name, "Finish"))
                Duration = ((TimeSpan)after > Start ? ((TimeSpan)after).Subtract(Start) : new TimeSpan());
            else if (string.Equals(name, "Duration"))
                Finish = Start.Add((TimeSpan)after);
            bChanging = false;
        }
    }
}
