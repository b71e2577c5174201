/*
 * Defines the employee record, whose properties each read and write a backing field through the
 * base class's GetValue and SetValue, with attributes placing them in the editor's default,
 * Payroll and Org Chart groups. A static constructor registers the columns shown by default in
 * lists. Two obsolete properties share a backing field with their replacements, so old and new
 * names always hold the same value. Changing the employee type also resets the in/out board flag,
 * and a static filter selects employees active on a given date.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking("Human Resources")]
    public class Employee : Entity, IEmployee, ISchedulable, IPersistent, IRemotable, IOrgChart<EmployeeLink>, ILicense<CoreLicense>, IExportable, IImportable
    {
        /// <summary>
        /// Runs once before Employee is first used. It registers eight default columns, two of
        /// which show a field of a linked record under a short caption.
        /// </summary>
        static Employee()
        {
            DefaultColumns.Add<Employee>(x => x.Code);
            DefaultColumns.Add<Employee>(x => x.Name);
            DefaultColumns.Add<Employee>(x => x.User.UserID, caption: "User");
            DefaultColumns.Add<Employee>(x => x.Group.Code, caption: "Group");
            DefaultColumns.Add<Employee>(x => x.Email);
            DefaultColumns.Add<Employee>(x => x.Mobile);
            DefaultColumns.Add<Employee>(x => x.Type, 70);
            DefaultColumns.Add<Employee>(x => x.ShowOnInOutBoard, caption: "In/Out?");
        }

        /// <summary>
        /// Code and Name start as empty strings, while the other string fields start as null.
        /// </summary>
        string _code = "", _name = "";

        [UniqueCodeEditor(Visible = Visible.Never, Editable = Editable.Never), EditorSequence(1)]
        public string Code { get => GetValue<string>(ref _code); set => SetValue(ref _code, value); }

        [EditorSequence(2)]
        public string Name { get => GetValue<string>(ref _name); set => SetValue(ref _name, value); }

        EmployeeType _type;
        [EditorSequence("Payroll", 3)]
        public EmployeeType Type { get => GetValue(ref _type); set => SetValue(ref _type, value); }

        Address _address;
        [EditorSequence(4)]
        [AddressEditor(true)]
        public Address Address { get => GetValue<Address>(ref _address); set => SetValue(ref _address, value); }

        string _email;
        [EditorSequence(5)]
        public string Email { get => GetValue<string>(ref _email); set => SetValue(ref _email, value); }

        string _mobile;
        [EditorSequence(6)]
        [TextBoxEditor(Alignment = Alignment.Right, Width = 120)]
        public string Mobile { get => GetValue<string>(ref _mobile); set => SetValue(ref _mobile, value); }

        DateTime _dob;
        [DateEditor]
        [EditorSequence(7)]
        public DateTime DateOfBirth { get => GetValue(ref _dob); set => SetValue(ref _dob, value); }

        UserLink _user;
        [EditorSequence(8)]
        public UserLink User { get => GetValue<UserLink>(ref _user); 
            set 
            { 
                // The old value is read through the getter before the write, so the second
                // notification below can report both the previous and the new link.
                var before = User;
                // SetValue returns true only when the value actually changed. Only then is a
                // second change raised under the obsolete name UserLink, so code watching either
                // name sees the change.
                if (SetValue(nameof(User), ref _user, value))
                    OnPropertyChanged(nameof(UserLink), before, value);
            } 
        }

        [Obsolete("Replaced by User")]
        [ObsoleteProperty(nameof(User))]
        public UserLink UserLink
        {
            // Reads and writes go to the same _user field as User, so the two properties can never
            // disagree.
            get => User;
            // This writes under the name User, and the empty body raises no extra UserLink
            // notification, unlike the User setter.
            set { if (SetValue(nameof(User), ref _user, value)) { } }
        }

        string _department;
        [EditorSequence(9)]
        [CodeEditor(Editable = Editable.Never)]
        [Obsolete("Replaced with EmployeeGroup", true)]
        public string Department { get => GetValue<string>(ref _department); set => SetValue(ref _department, value); }

        EmployeeGroupLink _group;
        [EditorSequence(10)]
        public EmployeeGroupLink Group { get => GetValue<EmployeeGroupLink>(ref _group); set => SetValue(ref _group, value); }

        ImageDocumentLink _photo;
        [EditorSequence(11)]
        public ImageDocumentLink Thumbnail { get => GetValue(ref _photo); set => SetValue(ref _photo, value); }

        bool _allocateTasks;
        [SecondaryIndexAttribute]
        [CheckBoxEditor()]
        [EditorSequence(12)]
        public bool CanAllocateTasks { get => GetValue<bool>(ref _allocateTasks); set => SetValue(ref _allocateTasks, value); }

        bool _showOnInOutBoard;
        [CheckBoxEditor]
        [EditorSequence(13)]
        [Caption("Show In/Out Status?")]
        public bool ShowOnInOutBoard { get => GetValue(ref _showOnInOutBoard); set => SetValue(ref _showOnInOutBoard, value); }

        DateTime _startDate;
        [SecondaryIndexAttribute]
        [DateEditor]
        [EditorSequence("Payroll", 1)]
        public DateTime StartDate { get => GetValue<DateTime>(ref _startDate); set => SetValue(ref _startDate, value); }

        DateTime _finishDate;
        [SecondaryIndexAttribute]
        [DateEditor]
        [EditorSequence("Payroll", 2)]
        public DateTime FinishDate { get => GetValue<DateTime>(ref _finishDate); set => SetValue(ref _finishDate, value); }

        EmployeeRosterLink _template;
        public EmployeeRosterLink RosterTemplate { get => GetValue(ref _template); set => SetValue(ref _template, value); }

        string _roster;
        [EditorSequence("Payroll", 3)]
        [EmbeddedListEditor(typeof(EmployeeRosterItem), DirectEdit = true)]
        [Obsolete("Use Template system instead")]
        public string Roster { get => GetValue<string>(ref _roster); set => SetValue(ref _roster, value); }

        DateTime _rosterStart;
        [EditorSequence("Payroll", 4)]
        [DateTimeEditor(Visible = Visible.ReadOnly)]
        public DateTime RosterStart { get => GetValue<DateTime>(ref _rosterStart); set => SetValue(ref _rosterStart, value); }

        OvertimeRuleLink _overtimeRule;
        [EditorSequence("Payroll", 5)]
        public OvertimeRuleLink OvertimeRule { get => GetValue<OvertimeRuleLink>(ref _overtimeRule);
            set
            {
                // Same pattern as User: the previous rule is captured first so the extra
                // notification under the obsolete name carries the old and new values.
                var before = OvertimeRule;
                if (SetValue(nameof(OvertimeRule), ref _overtimeRule, value))
                    OnPropertyChanged(nameof(OvertimeRuleLink), before, value);
            } 
        }

        [Obsolete("Replaced by OvertimeRule")]
        [ObsoleteProperty(nameof(OvertimeRule))]
        public OvertimeRuleLink OvertimeRuleLink
        {
            // Shares _overtimeRule with OvertimeRule, so both names always return the same rule.
            get => OvertimeRule;
            set { if (SetValue(nameof(OvertimeRule), ref _overtimeRule, value)) { } }
        }

        string _payrollid;
        [EditorSequence("Payroll", 6)]
        [CodeEditor(Editable = Editable.Never)]
        public string PayrollID { get => GetValue<string>(ref _payrollid); set => SetValue(ref _payrollid, value); }

        double _hourlyRate;
        [CurrencyEditor]
        [Security(typeof(CanViewHourlyRates))]
        [EditorSequence("Payroll", 7)]
        [Comment("Hourly rate of the employee; used for assignment costing")]
        public double HourlyRate { get => GetValue<double>(ref _hourlyRate); set => SetValue(ref _hourlyRate, value); }

        LeaveRequestApprovalSetLink _leaveRequestSet;
        [EditorSequence("Payroll", 8)]
        [Caption("Leave Approval")]
        public LeaveRequestApprovalSetLink LeaveRequestApprovalSet { get => GetValue(ref _leaveRequestSet); set => SetValue(ref _leaveRequestSet, value); }

        protected override void DoPropertyChanged(string name, object before, object after)
        {
            // The base handling runs first, before the type-specific rule is applied.
            base.DoPropertyChanged(name, before, after);
            // When Type changes, ShowOnInOutBoard becomes true only for EmployeeType.Employee and
            // false for every other type. This overwrites any value set by hand before the type
            // change.
            if (name == nameof(Type))
                ShowOnInOutBoard = Type == EmployeeType.Employee;
        }

        EmployeePositionLink _position;
        [EditorSequence("Org Chart", 1)]
        public EmployeePositionLink Position { get => GetValue(ref _position); set => SetValue(ref _position, value); }

        EmployeeLink _manager;
        [EditorSequence("Org Chart", 2)]
        [LookupDefinition(typeof(EmployeeLookup))]
        [EntityRelationship(DeleteAction.SetNull)]
        public EmployeeLink Manager { get => GetValue(ref _manager); set => SetValue(ref _manager, value); }

        OrgChartSettings<EmployeeLink> _orgChart;
        [EditorSequence("Org Chart", 3)]
        public OrgChartSettings<EmployeeLink> OrgChart { get => GetValue<OrgChartSettings<EmployeeLink>>(ref _orgChart); set => SetValue(ref _orgChart, value); }

        Guid _userid;
        [NullEditor]
        [Obsolete("Replaced with UserLink.ID", true)]
        public Guid UserID { get => GetValue<Guid>(ref _userid); set => SetValue(ref _userid, value); }

        int _activeSchedules;
        /// <summary>
        /// NullEditor keeps this count out of the editor.
        /// </summary>
        [NullEditor]
        public int ActiveSchedules { get => GetValue(ref _activeSchedules); set => SetValue(ref _activeSchedules, value); }

        byte[] _signature;
        [NullEditor()]
        public byte[] Signature { get => GetValue<byte[]>(ref _signature); set => SetValue(ref _signature, value); }

        TimeSpan _usualStart;
        [NullEditor]
        [Obsolete("Replaced with EmployeeRoster class", true)]
        public TimeSpan UsualStart
        {
            get => GetValue<TimeSpan>(ref _usualStart);
            set => SetValue(ref _usualStart, value);
        }

        TimeSpan _usualFinish;
        [NullEditor]
        [Obsolete("Replaced with EmployeeRoster class", true)]
        public TimeSpan UsualFinish
        {
            get => GetValue<TimeSpan>(ref _usualFinish);
            set => SetValue(ref _usualFinish, value);
        }

        public override string ToString()
        {
            // A list or a combo shows the employee by Name alone.
            return Name;
        }

        /// <summary>
        /// Treats DateTime.MinValue as "not set", so a missing start or finish date never excludes
        /// anyone. Both ends of the range are inclusive. For example, StartDate 1 March with no
        /// FinishDate matches 1 March and 10 March but not 28 February. FinishDate 31 March still
        /// matches on 31 March.
        /// </summary>
        public static Filter<Employee> ActiveEmployees(DateTime date)
        {
            // Started: the start date is unset, or it falls on or before the given date.
            var started = Filter<Employee>.Where(x => x.StartDate).IsEqualTo(DateTime.MinValue)
                .Or(x => x.StartDate).IsLessThanOrEqualTo(date);
            // Not finished: the finish date is unset, or it falls on or after the given date.
            var notFinished = Filter<Employee>.Where(x => x.FinishDate).IsEqualTo(DateTime.MinValue)
                .Or(x => x.FinishDate).IsGreaterThanOrEqualTo(date);
            // Both conditions must hold for an employee to count as active.
            return started.And(notFinished);
        }

        private class EmployeeLookup : LookupDefinitionGenerator<Employee, Employee>
        {
            public override Filter<Employee> DefineFilter(Employee[] items)
            {
                // Starts from the lookup factory's standard filter for Employee, so the exclusion
                // below is added on top of it and does not replace it.
                var filter = LookupFactory.DefineFilter<Employee>();
                // Adds an AND condition that drops every employee whose ID belongs to the passed
                // items. When those items are the employees being edited, none of them can be
                // picked as their own Manager.
                filter.Ands.Add(Filter<Employee>.Where(x => x.ID).NotInList(items.Select(x => x.ID).ToArray()));
                return filter;
            }

            public override Columns<Employee> DefineFilterColumns()
            {
                // Only ID is requested, because the filter above compares IDs alone.
                return Columns.None<Employee>()
                    .Add(x => x.ID);
            }
        }
    }

}
