/*
 * Defines a meeting record with a number, date, time block, title, description and activity link,
 * licensed under MeetingLicence. Number is tied to the INumericAutoIncrement contract: the three
 * AutoIncrement methods name Number as the field, supply no filter and give 1 as the default.
 * Every setter returns early on an unchanged value; otherwise it stores the new value and passes
 * old and new to OnPropertyChanged.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Entity that stores the details of a meeting
    /// </summary>
    public class Meeting : Entity, IRemotable, IPersistent, IMeetingInstance, IMeeting, INumericAutoIncrement<Meeting>, ILicense<MeetingLicence>
    {
        /// <summary>
        /// Meeting record number in the system
        /// </summary>
        [IntegerEditor(Editable = Editable.Disabled)]
        [EditorSequence(1)]
        public int Number
        {
            get { return GetValue<int>(nameof(Number)); }
            set
            {
                if (Number == value)
                    return;
                var pNumber = Number;
                SetValue(nameof(Number), value);
                OnPropertyChanged(nameof(Number), pNumber, Number);
            }
        }

        /// <summary>
        /// The expression selects Number as the field the auto-increment contract works on.
        /// </summary>
        public Expression<Func<Meeting, int>> AutoIncrementField()
        {
            return x => x.Number;
        }

        /// <summary>
        /// Returns null instead of a filter, so no condition is supplied for the auto-increment.
        /// </summary>
        public Filter<Meeting> AutoIncrementFilter()
        {
            return null;
        }

        /// <summary>
        /// 1 is the default value supplied to the auto-increment contract.
        /// </summary>
        public int AutoIncrementDefault()
        {
            return 1;
        }

        /// <summary>
        /// The scheduled date of the meeting
        /// </summary>
        [DateEditor]
        [EditorSequence(2)]
        public DateTime Date
        {
            get { return GetValue<DateTime>(nameof(Date)); }
            set
            {
                // DateTime.Equals compares ticks only, so a date with the same ticks but a
                // different Kind does not count as a change.
                if (Date.Equals(value))
                    return;
                var pDate = Date;
                SetValue(nameof(Date), value);
                OnPropertyChanged(nameof(Date), pDate, Date);
            }
        }

        /// <summary>
        /// The scheduled time block for the meeting.
        /// </summary>
        [CoreTimeEditor]
        [EditorSequence(3)]
        public TimeBlock Time
        {
            get { return GetValue<TimeBlock>(nameof(Time)); }
            set
            {
                // The static Equals treats two nulls as equal and a single null as unequal.
                // Otherwise it defers to TimeBlock's own Equals.
                if (Equals(Time, value))
                    return;
                var pTime = Time;
                SetValue(nameof(Time), value);
                OnPropertyChanged(nameof(Time), pTime, Time);
            }
        }

        /// <summary>
        /// The title of the meeting
        /// </summary>
        [TextBoxEditor]
        [EditorSequence(4)]
        public string Title
        {
            get { return GetValue<string>(nameof(Title)); }
            set
            {
                // String == compares ordinally, so changing only the letter case counts as a
                // change.
                if (Title == value)
                    return;
                var pTitle = Title;
                SetValue(nameof(Title), value);
                OnPropertyChanged(nameof(Title), pTitle, Title);
            }
        }

        /// <summary>
        /// The description of the meeting
        /// </summary>
        [MemoEditor]
        [EditorSequence(5)]
        public string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set
            {
                if (Description == value)
                    return;
                var pDescription = Description;
                SetValue(nameof(Description), value);
                OnPropertyChanged(nameof(Description), pDescription, Description);
            }
        }

        /// <summary>
        /// A link to the Activity in the system that the meeting is part of
        /// </summary>
        [EditorSequence(6)]
        public ActivityLink Activity
        {
            get { return GetValue<ActivityLink>(nameof(Activity)); }
            set
            {
                if (Equals(Activity, value)) 
                    return;
                var pActivity = Activity;
                SetValue(nameof(Activity), value);
                OnPropertyChanged(nameof(Activity), pActivity, Activity);
            }
        }
    }
}
