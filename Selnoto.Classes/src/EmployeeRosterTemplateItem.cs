/*
 * A template roster entry that belongs to an EmployeeRoster rather than to an employee. It has the
 * same day, shift, break, total and overtime fields as EmployeeRosterItem. Changes are handled the
 * same way: a Day change rewrites Description before the base handler and EmployeeRosterExtensions
 * run. ToEmployeeRosterItem turns the template into a concrete entry for one employee by copying
 * its fields, pointing the Employee link at that employee and copying the overtime link.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Shares EmployeeRoster's view and edit rights, with delete also gated by the edit right, so
    /// anyone who can edit a roster can remove its template entries.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<EmployeeRoster>), CanEdit = typeof(CanEdit<EmployeeRoster>), CanDelete = typeof(CanEdit<EmployeeRoster>))]
    [Caption("Roster Items")]
    public class EmployeeRosterTemplateItem : Entity, IEmployeeRosterItem, IOneToMany<EmployeeRoster>, ILicense<CoreLicense>, IRemotable, IPersistent
    {
        /// <summary>
        /// Owning roster, matching the IOneToMany&lt;EmployeeRoster&gt; relation; unlike
        /// EmployeeRosterItem this class has no Employee link and is not marked importable or
        /// exportable.
        /// </summary>
        private EmployeeRosterLink _Roster;
        public EmployeeRosterLink Roster
        {
            get => GetValue<EmployeeRosterLink>(ref _Roster);
            set => SetValue<EmployeeRosterLink>(ref _Roster, value);
        }

        private int _Day;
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

        protected override void DoPropertyChanged(string name, object before, object after)
        {
            if (name.Equals(nameof(Day)))
            {
                // For example, setting Day to 5 replaces Description with "Day 5", overwriting any
                // custom text.
                Description = $"Day {after}";
            }
            base.DoPropertyChanged(name, before, after);

            EmployeeRosterExtensions.DoPropertyChanged(this, name, before, after);
        }

        /// <summary>
        /// Builds a new EmployeeRosterItem from this template for the given employee; employee must
        /// not be null, because its ID is read.
        /// </summary>
        public EmployeeRosterItem ToEmployeeRosterItem(IEmployee employee)
        {

            // Day is listed before Description so that, if the Day change handler rewrites
            // Description to "Day n", the template's own Description assigned next is the one that
            // remains. Employee = { ID = ... } is a nested initializer: it sets ID on the link
            // object returned by the Employee getter instead of assigning a new link, so that
            // getter must return an existing object.
            var item = new EmployeeRosterItem()
            {
                Day = Day,
                Description = Description,
                Enabled = Enabled,
                Start = Start,
                Finish = Finish,
                Break = Break,
                SplitShift = SplitShift,
                Start2 = Start2,
                Finish2 = Finish2,
                Break2 = Break2,
                Duration = Duration,
                Employee = { ID = employee.ID }
            };
            // Synchronise is called with the source employee only after the link's ID has been
            // set, the same order used for Overtime below.
            item.Employee.Synchronise(employee);
            // Overtime is not in the initializer. Its ID is copied onto the new item's existing
            // link object, which again relies on the getter returning one, and the link is then
            // synchronised from the template's own link.
            item.Overtime.ID = Overtime.ID;
            item.Overtime.Synchronise(Overtime);
            return item;

        }

        /// <summary>
        /// Same name-to-getter map as in EmployeeRosterItem, typed for the template; for example
        /// times[nameof(Break)](template) returns template.Break.
        /// </summary>
        private static readonly Dictionary<string, Func<EmployeeRosterTemplateItem, TimeSpan>> times = new()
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
