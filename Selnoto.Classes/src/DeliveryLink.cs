/*
 * Holds the fields a Delivery reference carries inside another entity: its ID, number, a job link,
 * notes and two timestamps. Every property follows one pattern. The getter goes through GetValue
 * with the backing field and property name. The setter returns early on an equal value, reads the
 * old value through the getter, stores with SetValue, reads the value back, and raises
 * OnPropertyChanged with both values.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class DeliveryLink : EntityLink<Delivery>
    {
        private Guid _id;
        private int _number;
        private JobLink _job;
        private string _notes;
        private DateTime _completed;
        private DateTime _delivered;

        /// <summary>
        /// ID is first in the editor order and is chosen through a lookup over Delivery records.
        /// </summary>
        [EditorSequence(1)]
        [LookupEditor(typeof(Delivery))]
        public override Guid ID
        {
            get { return GetValue<Guid>(typeof(Guid), ref _id, "ID"); }
            set
            {
                // The field is checked before anything else, so assigning the current ID raises no
                // change event. Old is then taken from the getter, so the event reports what
                // GetValue returns rather than the raw field.
                if (_id == value)
                    return;
                var old = ID;
                SetValue<Guid>(typeof(Guid), ref _id, "ID", value);
                var @new = ID;
                OnPropertyChanged("ID", old, @new);
            }
        }

        /// <summary>
        /// Number is second in the editor order, with its editor hidden from editing.
        /// </summary>
        [EditorSequence(2)]
        [IntegerEditor(Editable = Editable.Hidden)]
        public int Number
        {
            get { return GetValue<int>(typeof(int), ref _number, "Number"); }
            set
            {
                DeliveryLink that = this;
                if (_number == value)
                    return;
                var old = that.Number;
                SetValue<int>(typeof(int), ref _number, "Number", value);
                var @new = that.Number;
                OnPropertyChanged("Number", old, @new);
            }
        }

        /// <summary>
        /// Job has a NullEditor and no EditorSequence.
        /// </summary>
        [NullEditor()]
        public JobLink Job
        {
            get { return GetValue<JobLink>(typeof(JobLink), ref _job, "Job"); }
            set
            {
                DeliveryLink that = this;
                // Static object.Equals returns early when both values are null. A null against a
                // link, or two link objects the link type does not treat as equal, goes on to
                // raise the event.
                if (Equals(_job, value))
                    return;
                var old = that.Job;
                SetValue<JobLink>(typeof(JobLink), ref _job, "Job", value);
                var @new = that.Job;
                OnPropertyChanged("Job", old, @new);
            }
        }

        [EditorSequence(3)]
        [MemoEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        public string Notes
        {
            get { return GetValue<string>(typeof(string), ref _notes, "Notes"); }
            set
            {
                DeliveryLink that = this;
                // Ordinal comparison is case-sensitive, so setting "Ready" over "ready" counts as
                // a change and raises the event.
                if (string.Equals(_notes, value, StringComparison.Ordinal))
                    return;
                var old = that.Notes;
                SetValue<string>(typeof(string), ref _notes, "Notes", value);
                var @new = that.Notes;
                OnPropertyChanged("Notes", old, @new);
            }
        }

        /// <summary>
        /// Completed and Delivered carry the same attributes: a disabled timestamp editor,
        /// loggable, and required as a column.
        /// </summary>
        [EditorSequence(4)]
        [TimestampEditor(Editable = Editable.Disabled)]
        [LoggableProperty]
        [RequiredColumn]
        public DateTime Completed
        {
            get { return this.GetValue<DateTime>(typeof(DateTime), ref this._completed, "Completed"); }
            set
            {
                DeliveryLink that = this;
                // DateTime.Equals compares ticks only and ignores Kind. Replacing a local time
                // with a UTC value of the same ticks is therefore treated as no change and raises
                // nothing.
                if (DateTime.Equals(this._completed, value))
                    return;
                var old = that.Completed;
                this.SetValue<DateTime>(typeof(DateTime), ref this._completed, "Completed", value);
                var @new = that.Completed;
                this.OnPropertyChanged("Completed", old, @new);
            }
        }

        [EditorSequence(5)]
        [TimestampEditor(Editable = Editable.Disabled)]
        [LoggableProperty]
        [RequiredColumn]
        public DateTime Delivered
        {
            get { return this.GetValue<DateTime>(typeof(DateTime), ref this._delivered, "Delivered"); }
            set
            {
                DeliveryLink that = this;
                if (DateTime.Equals(this._delivered, value))
                    return;
                var old = that.Delivered;
                this.SetValue<DateTime>(typeof(DateTime), ref this._delivered, "Delivered", value);
                var @new = that.Delivered;
                this.OnPropertyChanged("Delivered", old, @new);
            }
        }

        public DeliveryLink()
        {
        }
    }
}
