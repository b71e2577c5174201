/*
 * Declares a leave-period entity with a name, a leave type, start and end dates each paired with a
 * time of day, and a processed timestamp. It also declares a link type that carries a read-only
 * copy of the name and dates. Entity and link share IStandardLeave, so either can stand where that
 * interface is expected. A lookup lists every entity without filtering, ordered by From.
 */
namespace Selnoto.Classes
{
    using System;
    using ObmeLor.Core;

    public class StandardLeaveLink : EntityLink<StandardLeave>, IStandardLeave, IExportable, IImportable
    {
        private Guid _iD;
        private string _name;
        private DateTime _from;
        private DateTime _to;

        [LookupEditor(typeof(StandardLeave))]
        public override Guid ID { get => GetValue(ref _iD); set => SetValue(ref _iD, value); }
        
        /// <summary>
        /// The link's three display fields use disabled editors in sequence 1 to 3. They are shown
        /// but cannot be edited through the link.
        /// </summary>
        [TextBoxEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
        [EditorSequence(1)]
        public string Name { get => GetValue(ref _name); set => SetValue(ref _name, value); }

        [DateEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
        [EditorSequence(2)]
        public DateTime From { get => GetValue(ref _from); set => SetValue(ref _from, value); }

        [DateEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
        [EditorSequence(3)]
        public DateTime To { get => GetValue(ref _to); set => SetValue(ref _to, value); }
    }

    [UserTracking(typeof(LeaveRequest))]
    public class StandardLeave : Entity, IRemotable, IPersistent, IStandardLeave, ILicense<LeaveManagementLicense>
    {
        private string _name;
        private ActivityLink _leaveType;
        private DateTime _from;
        private TimeSpan _fromTime;
        private DateTime _to;
        private TimeSpan _toTime;
        private DateTime _processed;

        /// <summary>
        /// Only the end time is preset, while FromTime stays at zero (midnight). A new period
        /// therefore runs from 00:00:00 on its From date to 23:59:59 on its To date, covering both
        /// days whole.
        /// </summary>
        public StandardLeave()
        {
            _toTime = new TimeSpan(23, 59, 59);
        }
        
        [TextBoxEditor]
        [EditorSequence(1)]
        public string Name { get => GetValue(ref _name); set => SetValue(ref _name, value); }

        /// <summary>
        /// SetNull means deleting the referenced activity clears this field rather than removing
        /// the leave record.
        /// </summary>
        [EntityRelationship(DeleteAction.SetNull)] [EditorSequence(2)]
        public ActivityLink LeaveType { get => GetValue(ref _leaveType); set => SetValue(ref _leaveType, value); }

        [DateEditor]
        [EditorSequence(3)]
        public DateTime From { get => GetValue(ref _from); set => SetValue(ref _from, value); }

        [TimeOfDayEditor]
        [EditorSequence(4)]
        public TimeSpan FromTime { get => GetValue(ref _fromTime); set => SetValue(ref _fromTime, value); }

        [DateEditor]
        [EditorSequence(5)]
        public DateTime To { get => GetValue(ref _to); set => SetValue(ref _to, value); }

        [TimeOfDayEditor]
        [EditorSequence(6)]
        public TimeSpan ToTime { get => GetValue(ref _toTime); set => SetValue(ref _toTime, value); }
        
        /// <summary>
        /// Processed appears as a timestamp but is disabled, so users cannot set it in the editor.
        /// </summary>
        [TimestampEditor(Editable = Editable.Disabled)]
        public DateTime Processed { get => GetValue(ref _processed); set => SetValue(ref _processed, value); }
    }

    public class PublicHolidayLookups : EntityLookup<StandardLeave>
    {
        public override Columns<StandardLeave> DefineColumns()
        {
            // The flags select the ID column and foreign-key columns rather than naming columns
            // one by one.
            return new Columns<StandardLeave>(ColumnTypeFlags.IncludeID | 
                                              ColumnTypeFlags.IncludeForeignKeys);
        }

        /// <summary>
        /// Returning null applies no filter, so every record is offered.
        /// </summary>
        public override Filter<StandardLeave>? DefineFilter()
        {
            return null;
        }

        public override SortOrder<StandardLeave> DefineSortOrder()
        {
            return new SortOrder<StandardLeave>(x => x.From);
        }
    }
}
