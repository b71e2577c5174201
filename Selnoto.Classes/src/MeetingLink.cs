/*
 * Describes a link to a Meeting that carries its number, date, time block, title, description and
 * activity alongside the ID. It implements both IMeetingInstance and IMeeting, so it can stand
 * where either interface is expected. Every field except Activity uses an editor set to
 * Editable.Disabled, which makes them display-only here.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class MeetingLink : EntityLink<Meeting>, IMeetingInstance, IMeeting
    {
        private Guid _ID;
        [NullEditor]
        public override Guid ID
        {
            get => GetValue(ref _ID);
            set => SetAndNotify(ref _ID, value, () => ID);
        }

        /// <summary>
        /// Shown first in editor order and disabled, so the number is displayed but cannot be typed
        /// in through this link.
        /// </summary>
        private int _Number;
        [IntegerEditor(Editable = Editable.Disabled)]
        [EditorSequence(1)]
        public int Number
        {
            get => GetValue(ref _Number);
            set => SetAndNotify(ref _Number, value, () => Number);
        }

        private DateTime _Date;
        [DateEditor(Editable = Editable.Disabled)]
        [EditorSequence(2)]
        public DateTime Date
        {
            get => GetValue(ref _Date);
            set => SetAndNotify(ref _Date, value, () => Date);
        }

        /// <summary>
        /// The time of day is a separate TimeBlock rather than part of Date, so the date and the
        /// time block are set and read independently.
        /// </summary>
        private TimeBlock _Time;
        [CoreTimeEditor(Editable = Editable.Disabled)]
        [EditorSequence(3)]
        public TimeBlock Time
        {
            get => GetValue(ref _Time);
            set => SetAndNotify(ref _Time, value, () => Time);
        }

        private String _Title;
        [TextBoxEditor(Editable = Editable.Disabled)]
        [EditorSequence(5)]
        public String Title
        {
            get => GetValue(ref _Title);
            set => SetAndNotify(ref _Title, value, () => Title);
        }

        private String _Description;
        [MemoEditor(Editable = Editable.Disabled)]
        [EditorSequence(6)]
        public String Description
        {
            get => GetValue(ref _Description);
            set => SetAndNotify(ref _Description, value, () => Description);
        }

        /// <summary>
        /// Activity is the only field without an editor attribute, so it neither gets a chosen
        /// editor nor the Disabled setting the other fields have.
        /// </summary>
        private ActivityLink _Activity;
        [EditorSequence(7)]
        public ActivityLink Activity
        {
            get => GetValue(ref _Activity);
            set => SetAndNotify(ref _Activity, value, () => Activity);
        }

    }

}
