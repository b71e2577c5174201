/*
 * Models one numbered Day entry of an employee's roster: a rostered-on flag, up to two shifts each
 * with a start, finish and break, a split-shift flag, a total and an overtime link. Every property
 * reads and writes its backing field through the Entity base's GetValue and SetValue. The editor
 * attributes set the order and look of each field on screen. Changes pass through
 * DoPropertyChanged, which renames the entry when Day changes and then hands each change to the
 * base class and to EmployeeRosterExtensions.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing, editing and deleting are all checked against rights on EmployeeRoster, and deletion
    /// needs the edit right rather than a separate delete right.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<EmployeeRoster>), CanEdit = typeof(CanEdit<EmployeeRoster>), CanDelete = typeof(CanEdit<EmployeeRoster>))]
    public class EmployeeRosterItem : Entity, IRemotable, IPersistent, IImportable, IExportable, IEmployeeRosterItem, ILicense<CoreLicense>, IOneToMany<Employee>
    {

        /// <summary>
        /// Link to the employee this entry belongs to, matching the IOneToMany&lt;Employee&gt;
        /// relation declared on the class.
        /// </summary>
        private EmployeeLink _Employee;
        public EmployeeLink Employee
        {
            get => GetValue<EmployeeLink>(ref _Employee);
            set => SetValue<EmployeeLink>(ref _Employee, value);
        }

        private int _Day;
        /// <summary>
        /// Day is shown read-only, so it is not typed in by users, and setting it in code also
        /// rewrites Description through DoPropertyChanged.
        /// </summary>
        [IntegerEditor(Alignment = Alignment.Right, Editable = Editable.ReadOnly, Visible = Visible.ReadOnly)]
        [EditorSequence(1)]
        [Caption("Day")]
        public int Day
        {
            get => GetValue<int>(ref _Day);
            set => SetValue<int>(ref _Day, value);
        }

        private string _Description;
        [TextBoxEditor(Alignment = Alignment.Right, Editable = Editable.Full)]
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue<string>(ref _Description);
            set => SetValue<string>(ref _Description, value);
        }

        private bool _Enabled;
        [CheckBoxEditor]
        [EditorSequence(3)]
        [Caption("Rostered On?")]
        public bool Enabled
        {
            get => GetValue<bool>(ref _Enabled);
            set => SetValue<bool>(ref _Enabled, value);
        }

        private TimeSpan _Start;
        [TimeOfDayEditor(Format = "hh:mm", Width = 70)]
        [EditorSequence(4)]
        public TimeSpan Start
        {
            get => GetValue<TimeSpan>(ref _Start);
            set => SetValue<TimeSpan>(ref _Start, value);
        }

        private TimeSpan _Finish;
        [TimeOfDayEditor(Format = "hh:mm", Width = 70)]
        [EditorSequence(5)]
        public TimeSpan Finish
        {
            get => GetValue<TimeSpan>(ref _Finish);
            set => SetValue<TimeSpan>(ref _Finish, value);
        }

        private TimeSpan _Break;
        /// <summary>
        /// Break has a hidden, invisible editor, so it is not offered for input next to Start and
        /// Finish; Break2 is set up the same way.
        /// </summary>
        [DurationEditor(Format = "hh:mm", Visible = Visible.Invisible, Editable = Editable.Hidden, Width = 70)]
        [EditorSequence(6)]
        public TimeSpan Break
        {
            get => GetValue<TimeSpan>(ref _Break);
            set => SetValue<TimeSpan>(ref _Break, value);
        }

        private bool _SplitShift;
        [CheckBoxEditor]
        [EditorSequence(7)]
        [Caption("Split")]
        public bool SplitShift
        {
            get => GetValue<bool>(ref _SplitShift);
            set => SetValue<bool>(ref _SplitShift, value);
        }

        private TimeSpan _Start2;
        [TimeOfDayEditor(Format = "hh:mm", Width = 70)]
        [EditorSequence(8)]
        [Caption("Start 2")]
        public TimeSpan Start2
        {
            get => GetValue<TimeSpan>(ref _Start2);
            set => SetValue<TimeSpan>(ref _Start2, value);
        }

        private TimeSpan _Finish2;
        [TimeOfDayEditor(Format = "hh:mm", Width = 70)]
        [EditorSequence(9)]
        [Caption("Finish 2")]
        public TimeSpan Finish2
        {
            get => GetValue<TimeSpan>(ref _Finish2);
            set => SetValue<TimeSpan>(ref _Finish2, value);
        }

        private TimeSpan _Break2;
        [DurationEditor(Format = "hh:mm", Visible = Visible.Invisible, Editable = Editable.Hidden, Width = 70)]
        [EditorSequence(10)]
        [Caption("Break 2")]
        public TimeSpan Break2
        {
            get => GetValue<TimeSpan>(ref _Break2);
            set => SetValue<TimeSpan>(ref _Break2, value);
        }

        private double _Duration;
        /// <summary>
        /// The total is held as a double rather than a TimeSpan, and editor sequence 12 places it
        /// after Break2 at 10.
        /// </summary>
        [EditorSequence(12)]
        [Caption("Total")]
        public double Duration
        {
            get => GetValue<double>(ref _Duration);
            set => SetValue<double>(ref _Duration, value);
        }

        private OvertimeLink _Overtime;
        public OvertimeLink Overtime
        {
            get => GetValue<OvertimeLink>(ref _Overtime);
            set => SetValue(ref _Overtime, value);
        }

        /// <summary>
        /// Description is updated first, then the base handler runs, then EmployeeRosterExtensions
        /// sees the change, so the extension already observes the new Description when Day changes.
        /// </summary>
        protected override void DoPropertyChanged(string name, object before, object after)
        {
            if (name.Equals(nameof(Day)))
            {
                // after is the new Day value, so setting Day to 3 gives the Description "Day 3"
                // and replaces any text entered earlier.
                Description = $"Day {after}";
            }
            base.DoPropertyChanged(name, before, after);

            EmployeeRosterExtensions.DoPropertyChanged(this, name, before, after);
        }

        /// <summary>
        /// Maps each time property's name to a getter, so code holding a property name can read its
        /// value; for example times[nameof(Finish2)](item) returns item.Finish2.
        /// </summary>
        private static readonly Dictionary<string, Func<EmployeeRosterItem, TimeSpan>> times = new()
        {
            { nameof(Start), x => x.Start },
            { nameof(Finish), x => x.Finish },
            { nameof(Break), x => x.Break },
            { nameof(Start2), x => x.Start2 },
            { nameof(Finish2), x => x.Finish2 },
            { nameof(Break2), x => x.Break2 }
        };
    }
}
