/*
 * Represents a task record whose fields are all read and written through the Entity base's
 * GetValue and SetValue. Nested lookup generators narrow the job scopes and employees that the
 * editor offers. Number is filled by the auto-increment contract, and ActualTime and Attachments
 * are computed by aggregate classes. DoPropertyChanged keeps Status, Completed and Summary
 * consistent whenever one of them changes, using the bChanging flag so that its own writes do not
 * re-run the synchronisation. Obsolete link properties either read through to their replacements
 * (EmployeeLink, ManagerLink, ScheduleLink) or keep their own stored value (JobLink).
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking("Task Management"),Caption("Tasks")]
    public class Kanban : Entity, IRemotable, IPersistent, IKanban, IScheduleAction, IOneToMany<Schedule>, INumericAutoIncrement<Kanban>, IOneToMany<Equipment>, ILicense<TaskManagementLicense>, IExportable, IImportable, IJobScopedItem
    {
        /// <summary>
        /// Set only while DoPropertyChanged is writing dependent properties. The Status and
        /// Completed setters each raise a change that would otherwise trigger the other again and
        /// recurse.
        /// </summary>
        private bool bChanging;

        /// <summary>
        /// Runs once, before the first Kanban is created or any static member of Kanban is used.
        /// </summary>
        static Kanban()
        {
            Selnoto.Classes.JobScope.LinkScopeProperties<Kanban>();
        }

        /// <summary>
        /// Completed and Closed start at DateTime.MinValue, ActualTime starts at one hour, and both
        /// due and start dates start at today. Tags and Notes start empty rather than null.
        /// </summary>
        public Kanban()
        {
            Closed = DateTime.MinValue;
            Tags = "";
            ActualTime = TimeSpan.FromHours(1);
            StartDate = DateTime.Today;
            Completed = DateTime.MinValue;
            DueDate = DateTime.Today;
            Notes = Array.Empty<string>();
        }

        [NullEditor]
        public DeliveryLink Delivery
        {
            get => GetValue<DeliveryLink>(nameof(Delivery));
            set => SetValue(nameof(Delivery), value);
        }

        /// <summary>
        /// Shown but not editable; its value comes from the auto-increment members declared further
        /// down.
        /// </summary>
        [IntegerEditor(Editable = Editable.Disabled)]
        [EditorSequence(-1)]
        public int Number
        {
            get => GetValue<int>(nameof(Number));
            set => SetValue(nameof(Number), value);
        }


        [TextBoxEditor()]
        [EditorSequence(0)]
        public string Title
        {
            get => GetValue<string>(nameof(Title));
            set => SetValue(nameof(Title), value);
        }

        [EditorSequence(1)]
        public JobLink Job
        {
            get => GetValue<JobLink>(nameof(Job));
            set => SetValue(nameof(Job), value);
        }
        
        /// <summary>
        /// Hidden from the editor. ObsoleteProperty names Job as its replacement, but the getter
        /// and setter read and write a separate stored value under the name "JobLink", not Job's
        /// value.
        /// </summary>
        [NullEditor()]
        [Obsolete("Replaced with Job")]
        [ObsoleteProperty(nameof(Job))]
        public JobLink JobLink
        {
            get => GetValue<JobLink>(nameof(JobLink));
            set => SetValue(nameof(JobLink), value);
        }
        
        /// <summary>
        /// Offers job scopes only when exactly one Kanban is being edited. Those scopes must belong
        /// to that Kanban's job and have Status.Approved true. With a null array, an empty array or
        /// several items, Filter.None is returned.
        /// </summary>
        private class JobScopeLookup : LookupDefinitionGenerator<JobScope, Kanban>
        {
            public override Filter<JobScope> DefineFilter(Kanban[] items)
            {
                // The property pattern fails for both null and any length other than 1, so item is
                // null in either case.
                var item = items is { Length: 1 } ? items[0] : null;
                if (item != null)
                {
                    return Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(item.Job.ID).And(x => x.Status.Approved).IsEqualTo(true);
                }
                return Filter.None<JobScope>();
            }
            /// <summary>
            /// Declares Job.ID as the only Kanban column that DefineFilter reads from the items it
            /// receives.
            /// </summary>
            public override Columns<Kanban> DefineFilterColumns()
            {
                return Columns.None<Kanban>().Add(x => x.Job.ID);
            }
        }
        
        /// <summary>
        /// Reference to the JobScope that this Kanban Task is allocated to, for billing/other reasons
        /// </summary>
        [LookupDefinition(typeof(JobScopeLookup))]
        [EditorSequence(2)]
        public JobScopeLink JobScope
        {
            get => GetValue<JobScopeLink>(nameof(JobScope));
            set => SetValue(nameof(JobScope), value);
        }
        
        
        [RichTextEditor(VisibleButtons = (RichTextEditorButtons)13903)]
        [EditorSequence(3)]
        public string Description
        {
            get => GetValue<string>(nameof(Description));
            set => SetValue(nameof(Description), value);
        }

        [NotesEditor()] 
        [EditorSequence(4)]
        public string[] Notes
        {
            get => GetValue<string[]>(nameof(Notes));
            set => SetValue(nameof(Notes), value);
        }

        /// <summary>
        /// Summary is always a stripped version of Description.
        /// It is used for things which display multiple Kanban Items which should show a 
        /// non-HTML-encoded version of the Description for the Kanban Task.
        /// ie, in Tooltips, when reports are saved, etc.
        /// </summary>
        [MemoEditor(Visible = Visible.Disabled, Editable = Editable.ReadOnly)]
        [EditorSequence(5)]
        public string Summary
        {
            get => GetValue<string>(nameof(Summary));
            set => SetValue(nameof(Summary), value);
        }

        [EditorSequence(6)]
        [Caption("Task Type")]
        public KanbanTypeLink Type
        {
            get => GetValue<KanbanTypeLink>(nameof(Type));
            set => SetValue(nameof(Type), value);
        }

        [EditorSequence(7)]
        [Caption("Task Priority")]
        public KanbanPriorityLink Priority
        {
            get => GetValue<KanbanPriorityLink>(nameof(Priority));
            set => SetValue(nameof(Priority), value);
        }

        [DateEditor()] 
        [EditorSequence(8)]
        public DateTime DueDate
        {
            get => GetValue<DateTime>(nameof(DueDate));
            set => SetValue(nameof(DueDate), value);
        }

        /// <summary>
        /// Starts from LookupFactory's default Employee filter and always requires
        /// CanAllocateTasks. When the edited Kanbans carry task types, the filter is further
        /// narrowed to employees holding the qualifications linked to those types. Type.ID is
        /// declared as its filter column.
        /// </summary>
        private class AssigneeLookup : LookupDefinitionGenerator<Employee, Kanban>
        {
            public override Filter<Employee> DefineFilter(Kanban[] items)
            {
                var employees = LookupFactory.DefineFilter<Employee>();
                employees.Ands.Add(Filter<Employee>.Where(x => x.CanAllocateTasks).IsEqualTo(true));

                // A null items array is treated as empty. Empty type IDs are dropped and
                // duplicates are removed; for example, types {A, A, Guid.Empty} become {A}.
                var types = (items ?? System.Array.Empty<Kanban>()).Select(x => x.Type.ID).Where(x => x != Guid.Empty).Distinct().ToArray();

                // With no real type selected, no qualification query is made and only the
                // CanAllocateTasks condition applies.
                if (types.Length == 0)
                {
                    return employees;
                }

                // One query fetches the qualification IDs for all selected types at once, loading
                // only Qualification.ID.
                var typequery = Client.Query<KanbanTypeQualification>(Filter<KanbanTypeQualification>.Where(x => x.Type.ID).InList(types),
                    Columns.None<KanbanTypeQualification>().Add(x => x.Qualification.ID));

                var qualifications = typequery.ExtractValues<KanbanTypeQualification, Guid>(x => x.Qualification.ID, true);

                var filter = KanbanTypeQualification.QualifiedEmployeeFilter(qualifications);
                // When QualifiedEmployeeFilter yields null, no qualification restriction is added
                // and the CanAllocateTasks filter alone is returned.
                if (filter is not null)
                {
                    employees.Ands.Add(filter);
                }

                return employees;
            }
            public override Columns<Kanban> DefineFilterColumns()
            {
                return Columns.None<Kanban>().Add(x => x.Type.ID);
            }
        }
        
        /// <summary>
        /// The person who is required to action the request.
        /// </summary>
        [EditorSequence(9)]
        [Caption("Assigned To")]
        [LookupDefinition(typeof(AssigneeLookup))]
        public EmployeeLink Employee
        {
            get => GetValue<EmployeeLink>(nameof(Employee));
            // Returns early on an equal value, so no change events fire. Otherwise the value is
            // stored first, and then changes are raised for both the EmployeeLink and Employee
            // names, so listeners bound to either name see the update.
            set
            {
                if (Equals(Employee, value)) return;
                var before = Employee;
                var beforeLink = Employee;
                SetValue(nameof(Employee), value);
                var after = Employee;
                OnPropertyChanged(nameof(EmployeeLink), beforeLink, Employee);
                OnPropertyChanged(nameof(Employee), before, after);
            }
        }
        [Obsolete("Replaced by Employee")]
        [ObsoleteProperty(nameof(Employee))]
        public EmployeeLink EmployeeLink
        {
            // Holds no stored value of its own; reads return Employee.
            get => Employee;
            set
            {
                if (Equals(EmployeeLink, value)) return;
                var before = EmployeeLink;
                OnPropertyChanged(nameof(EmployeeLink), before, EmployeeLink);
            }
        }

        /// <summary>
        /// Unlike AssigneeLookup, this filter ignores the edited items and declares no Kanban
        /// columns; it only requires CanAllocateTasks.
        /// </summary>
        private class EmployeeLookup : LookupDefinitionGenerator<Employee, Kanban>
        {
            public override Filter<Employee> DefineFilter(Kanban[] items)
            {
                var employees = LookupFactory.DefineFilter<Employee>();
                employees.Ands.Add(Filter<Employee>.Where(x => x.CanAllocateTasks).IsEqualTo(true));
                return employees;
            }
            public override Columns<Kanban> DefineFilterColumns()
            {
                return Columns.None<Kanban>();
            }
        }

        /// <summary>
        /// The person who requested that the task be actioned
        /// </summary>
        [EditorSequence(10), Caption("Allocated By")]
        [LookupDefinition(typeof(EmployeeLookup))]
        public EmployeeLink Manager
        {
            get => GetValue<EmployeeLink>(nameof(Manager));
            // Same pattern as the Employee setter: an equal value raises nothing, and a new value
            // raises changes under both ManagerLink and Manager after it is stored.
            set
            {
                if (Equals(Manager, value)) return;
                var before = Manager;
                var beforeLink = ManagerLink;
                SetValue(nameof(Manager), value);
                var after = Manager;
                OnPropertyChanged(nameof(ManagerLink), beforeLink, ManagerLink);
                OnPropertyChanged(nameof(Manager), before, after);
            }
        }
        [Obsolete("Replaced by Manager")]
        [ObsoleteProperty(nameof(Manager))]
        public EmployeeLink ManagerLink
        {
            // Reads through to Manager; there is no separate stored value.
            get => Manager;
            set
            {
                if (Equals(ManagerLink, value)) return;
                var before = ManagerLink;
                OnPropertyChanged(nameof(ManagerLink), before, ManagerLink);
            }
        }


        /// <summary>
        /// Changing Status also rewrites Completed through DoPropertyChanged.
        /// </summary>
        [EditorSequence(11)]
        [LoggableProperty]
        [EnumLookupEditor(typeof(KanbanStatus))]
        public KanbanStatus Status
        {
            get => GetValue<KanbanStatus>(nameof(Status));
            set => SetValue(nameof(Status), value);
        }

        /// <summary>
        /// Read-only in the editor because DoPropertyChanged derives it from Status and writes it
        /// itself.
        /// </summary>
        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime Completed
        {
            get => GetValue<DateTime>(nameof(Completed));
            set => SetValue(nameof(Completed), value);
        }

        /// <summary>
        /// Optional link to an item on the Asset Register Module
        /// </summary>
        [EditorSequence("Other", 1)]
        [Caption("Equipment Item")]
        public EquipmentLink Equipment
        {
            get => GetValue<EquipmentLink>(nameof(Equipment));
            set => SetValue(nameof(Equipment), value);
        }


        
        [DateEditor()]
        [EditorSequence("Other", 2)]
        public DateTime StartDate
        {
            get => GetValue<DateTime>(nameof(StartDate));
            set => SetValue(nameof(StartDate), value);
        }

        [DurationEditor()]
        [EditorSequence("Other", 3)]
        public TimeSpan EstimatedTime
        {
            get => GetValue<TimeSpan>(nameof(EstimatedTime));
            set => SetValue(nameof(EstimatedTime), value);
        }

        
        /// <summary>
        /// Computed by KanbaAssignmentDuration as the sum of the linked assignments' actual
        /// durations. The one-hour value set in the constructor is only its initial value on a new
        /// object.
        /// </summary>
        [Aggregate(typeof(KanbaAssignmentDuration))]
        [EditorSequence("Other", 4)]
        public TimeSpan ActualTime
        {
            get => GetValue<TimeSpan>(nameof(ActualTime));
            set => SetValue(nameof(ActualTime), value);
        }
        
        [CheckBoxEditor]
        [EditorSequence("Other", 5)]
        public bool Private
        {
            get => GetValue<bool>(nameof(Private));
            set => SetValue(nameof(Private), value);
        }
        
        [EditorSequence("Other", 6)]
        [CheckBoxEditor()]
        public bool Locked
        {
            get => GetValue<bool>(nameof(Locked));
            set => SetValue(nameof(Locked), value);
        }

        
        [EditorSequence("Other", 8)]
        [TagsEditor("#", ";")]
        public string Tags
        {
            get => GetValue<string>(nameof(Tags));
            set => SetValue(nameof(Tags), value);
        }

        [SecondaryIndex]
        [NullEditor]
        public DateTime Closed
        {
            get => GetValue<DateTime>(nameof(Closed));
            set => SetValue(nameof(Closed), value);
        }

        /// <summary>
        /// Hidden from the editor and computed by the KanbanDocumentCount aggregate.
        /// </summary>
        [NullEditor]
        [Aggregate(typeof(KanbanDocumentCount))]
        public int Attachments
        {
            get => GetValue<int>(nameof(Attachments));
            set => SetValue(nameof(Attachments), value);
        }

        /// <summary>
        /// The true argument makes any compiled reference to Category an error, while the stored
        /// value under that name is still read and written by the accessors.
        /// </summary>
        [NullEditor()]
        [Obsolete("Replaced with Status", true)]
        public string Category
        {
            get => GetValue<string>(nameof(Category));
            set => SetValue(nameof(Category), value);
        }
        /// <summary>
        /// Overridden only to attach a read-only text editor; the value is still the one from
        /// base.CreatedBy.
        /// </summary>
        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public override string CreatedBy => base.CreatedBy;
        
        /// <summary>
        /// Together with AutoIncrementFilter and AutoIncrementDefault, this fulfils
        /// INumericAutoIncrement: Number is the field, the filter is null, and the default is 1.
        /// </summary>
        public Expression<Func<Kanban, int>> AutoIncrementField()
        {
            return x => x.Number;
        }

        public Filter<Kanban> AutoIncrementFilter()
        {
            return null;
        }

        public int AutoIncrementDefault()
        {
            return 1;
        }

        /// <summary>
        /// Hidden from the editor. It uses the same store-then-notify pattern as Employee, raising
        /// changes under both the ScheduleLink and Schedule names.
        /// </summary>
        [NullEditor]
        public ScheduleLink Schedule
        {
            get => GetValue<ScheduleLink>(nameof(Schedule));
            set
            {
                if (Equals(Schedule, value)) return;
                var before = Schedule;
                var beforeLink = ScheduleLink;
                SetValue(nameof(Schedule), value);
                var after = Schedule;
                OnPropertyChanged(nameof(ScheduleLink), beforeLink, ScheduleLink);
                OnPropertyChanged(nameof(Schedule), before, after);
            }
        }
        [Obsolete("Replaced by Schedule")]
        [ObsoleteProperty(nameof(Schedule))]
        public ScheduleLink ScheduleLink
        {
            // Reads through to Schedule; there is no separate stored value.
            get => Schedule;
            set
            {
                if (Equals(ScheduleLink, value)) return;
                var before = ScheduleLink;
                OnPropertyChanged(nameof(ScheduleLink), before, ScheduleLink);
            }
        }

        
        /// <summary>
        /// Accepts either a Completed date or a Status. A date counts as completed when
        /// CoreUtils.IsEmpty reports it non-empty, and a status only when it equals
        /// KanbanStatus.Complete. Null and any other type give false.
        /// </summary>
        private bool IsCompleted(object value)
        {
            if (value == null)
                return false;
            if (value is DateTime)
            {
                var date = (DateTime)value;
                return !CoreUtils.IsEmpty(date);
            }
            else if (value is KanbanStatus)
            {
                var kanbanstatus = (KanbanStatus)value;
                return kanbanstatus == KanbanStatus.Complete;
            }

            return false;

        }


        /// <summary>
        /// The base handler always runs first. The Status, Completed and Summary sync happens only
        /// on the outermost call, because the writes made here raise further changes that re-enter
        /// this method while bChanging is true.
        /// </summary>
        protected override void DoPropertyChanged(string name, object before, object after)
        {
            base.DoPropertyChanged(name, before, after);
            // Re-entry from the assignments below stops here. For example, setting Status writes
            // Completed, which calls back in and returns at this point instead of writing Status
            // again.
            if (bChanging)
                return;
            bChanging = true;
            if (name.Equals(nameof(Completed)))
            {
                // Setting a non-empty Completed date forces Status to Complete. Clearing the date
                // demotes a Complete task to InProgress, and any other status is left as it is.
                Status = IsCompleted(after) ? KanbanStatus.Complete : IsCompleted(Status) ? KanbanStatus.InProgress : Status;
            }
            else if (name.Equals(nameof(Status)))
            {
                // Status becoming Complete with an empty Completed stamps DateTime.Now, and a
                // Completed date that is already set is kept. Any other status resets Completed to
                // DateTime.MinValue.
                Completed = IsCompleted(after)
                    ? (IsCompleted(Completed) ? Completed : DateTime.Now)
                    : DateTime.MinValue;
            }else if (name.Equals(nameof(Description)))
            {
                // A null or non-string value gives null here, which is then passed to StripHTML.
                var description = after as string;
                Summary = CoreUtils.StripHTML(description);
            }

            // Cleared so that the next outside property change runs the synchronisation again.
            bChanging = false;

        }

    }
}
