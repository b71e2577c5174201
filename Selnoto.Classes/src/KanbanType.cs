/*
 * Declares persisted, licensed entities for kanban types and the records that hang off them, plus
 * an approval entity for leave requests. Most properties read and write through the base Entity's
 * Get and Set, and static constructors register default grid columns once per type. KanbanType is
 * referenced through KanbanTypeLink and listed by KanbanTypeLookups, which leaves out hidden types
 * and sorts by Code. Nested lookup generators narrow the records offered when picking a digital
 * form or an approving employee. KanbanTypeQualification also builds an employee filter that
 * requires every given qualification to be unexpired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Integration;


namespace Selnoto.Classes
{
    /// <summary>
    /// Has no members of its own; all behaviour comes from GanttRelationship over JobLink and
    /// KanbanLink, and the second and third security slots both use CanEdit&lt;Kanban&gt;.
    /// </summary>
    [EntitySecurity(typeof(CanView<Kanban>), typeof(CanEdit<Kanban>), typeof(CanEdit<Kanban>))]
    public class KanbanRelationship : GanttRelationship<JobLink, KanbanLink>, ILicense<TaskManagementLicense>
    {
    }

    /// <summary>
    /// Joins one employee to one kanban, with flags for the role they hold on it.
    /// </summary>
    [Caption("Subscribers")]
    [EntitySecurity(typeof(CanView<Kanban>), typeof(CanEdit<Kanban>), typeof(CanEdit<Kanban>))]
    public class KanbanSubscriber : Entity, IRemotable, IPersistent, ILicense<TaskManagementLicense>
    {
        
        [NullEditor]
		[EntityRelationship(DeleteAction.None)]
		public KanbanLink Kanban { get => Get<KanbanLink>(); set => Set(value); }
        
		[EntityRelationship(DeleteAction.None)]
		public EmployeeLink Employee { get => Get<EmployeeLink>(); set => Set(value); }
        
        /// <summary>
        /// Shown in grids by default but hidden from editing, as is Manager below.
        /// </summary>
        [CheckBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public bool Assignee { get => Get<bool>(); set => Set(value); }

        [CheckBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public bool Manager { get => Get<bool>(); set => Set(value); }
        
        [NullEditor]
        public bool Observer { get => Get<bool>(); set => Set(value); }

        /// <summary>
        /// Runs once, before the type is first used, and adds the default columns in this order:
        /// Assignee, Manager, employee code, employee name.
        /// </summary>
        static KanbanSubscriber()
        {

            DefaultColumns.Add<KanbanSubscriber>(x => x.Assignee);
            DefaultColumns.Add<KanbanSubscriber>(x => x.Manager);
            DefaultColumns.Add<KanbanSubscriber>(x => x.Employee.Code);
            DefaultColumns.Add<KanbanSubscriber>(x => x.Employee.Name);
        }
    }

    [UserTracking(typeof(Kanban))]
    [Caption("Type")]
    public class KanbanType : Entity, IRemotable, IPersistent, ILicense<TaskManagementLicense>, IExportable, IImportable, IMergeable
    {
        
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code { get => Get<string>(); set => Set(value); }
        
        [TextBoxEditor]
        public string Description { get => Get<string>(); set => Set(value); }
        
        [Caption("Activity Type")] 
        public ActivityLink Activity { get => Get<ActivityLink>(); set => Set(value); }

        [CheckBoxEditor]
        public bool Hidden { get => Get<bool>(); set => Set(value); }

        /// <summary>
        /// Code "K1" with Description "Repair" gives "K1: Repair"; in C# a null string concatenates
        /// as empty, so a null Description gives "K1: ".
        /// </summary>
        public override string ToString() => Code + ": " + Description;
    }

    /// <summary>
    /// Attaches digital forms to a kanban type, one type to many forms, with Sequence giving their
    /// order; unlike the other entities here, these are plain auto-properties that do not go
    /// through Get and Set.
    /// </summary>
    [Caption("Digital Forms")]
    [EntitySecurity(typeof(CanView<KanbanType>), typeof(CanEdit<KanbanType>), typeof(CanEdit<KanbanType>))]
    public class KanbanTypeForm : Entity, IRemotable, IPersistent, ISequenceable, IOneToMany<KanbanType>, IDigitalForm<Kanban>, ILicense<TaskManagementLicense>
    {
        [NullEditor]
        public KanbanTypeLink Type { get; set; }
        
        /// <summary>
        /// Marked obsolete, with Form named as the property that replaces it.
        /// </summary>
        [NullEditor]
        [Obsolete("Being Replaced by Form")]
        [ObsoleteProperty("Form")]
        public QAFormLink QAForm { get; set; }
        
        [LookupDefinition(typeof(DigitalFormLookup))]
        public DigitalFormLink Form { get; set; }
        
        [NullEditor]
        public long Sequence { get; set; }

        private class DigitalFormLookup : LookupDefinitionGenerator<DigitalForm, KanbanTypeForm>
        {
            /// <summary>
            /// Ignores the items passed in, so every row gets the same list: only active digital
            /// forms whose AppliesTo is exactly "Kanban".
            /// </summary>
            public override Filter<DigitalForm> DefineFilter(KanbanTypeForm[] items)
            {
                return Filter<DigitalForm>.Where(x => x.Active).IsEqualTo(true)
                    .And(x => x.AppliesTo).IsEqualTo("Kanban");
            }

            /// <summary>
            /// No columns of the form rows are requested, since the filter above does not read
            /// them.
            /// </summary>
            public override Columns<KanbanTypeForm> DefineFilterColumns()
            {
                return Columns.None<KanbanTypeForm>();
            }
        }
    }

    /// <summary>
    /// The ID uses a lookup over KanbanType; Code, Description and Activity are carried on the link
    /// alongside it.
    /// </summary>
    public class KanbanTypeLink : EntityLink<KanbanType>
    {
        [LookupEditor(typeof(KanbanType))]
        public override Guid ID { get => Get<Guid>(); set => Set(value); }

        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Code { get => Get<string>(); set => Set(value); }
        
        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description { get => Get<string>(); set => Set(value); }

        [NullEditor]
        public ActivityLink Activity { get => Get<ActivityLink>(); set => Set(value); }
    }

    public class KanbanTypeLookups : EntityLookup<KanbanType>
    {
        public override Columns<KanbanType> DefineColumns()
        {
            return Columns.None<KanbanType>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description);
        }

        public override Filter<KanbanType> DefineFilter()
        {
            // Types flagged Hidden are left out of the lookup list.
            return Filter<KanbanType>.Where(x=>x.Hidden).IsEqualTo(false);
        }

        public override SortOrder<KanbanType> DefineSortOrder()
        {
            return new SortOrder<KanbanType>(x => x.Code);
        }
    }

    /// <summary>
    /// Many-to-many join recording which qualifications a kanban type calls for.
    /// </summary>
    [EntitySecurity(typeof(CanView<KanbanType>), typeof(CanEdit<KanbanType>), typeof(CanEdit<KanbanType>))]
    public class KanbanTypeQualification : Entity, IRemotable, IPersistent, IManyToMany<KanbanType, Qualification>, ILicense<TaskManagementLicense>
    {
        [EntityRelationship(DeleteAction.None)]
        public KanbanTypeLink Type { get => Get<KanbanTypeLink>(); set => Set(value); }
        
        [EntityRelationship(DeleteAction.None)]
        public QualificationLink Qualification { get => Get<QualificationLink>(); set => Set(value); }
        
        /// <summary>
        /// Builds one sub-filter for each distinct ID and joins them with And, so an employee must
        /// match all of them. Each sub-filter keeps an employee only if their ID appears among the
        /// Employee.ID values of EmployeeQualification rows that hold that qualification and have
        /// Expiry on or after DateTime.Today, which is read when the filter is built. Example: IDs
        /// {A, A, B} reduce to A and B; an employee whose A expires today passes A, but if their B
        /// expired yesterday they fail B and are excluded.
        /// </summary>
        public static Filter<Employee> QualifiedEmployeeFilter(IEnumerable<Guid> qualificationIDs)
        {
            return Filter<Employee>.And(qualificationIDs
                .Distinct()
                .Select(id => Filter<Employee>
                    .Where(x => x.ID)
                    .InQuery<Employee, Guid, EmployeeQualification>(Filter<EmployeeQualification>
                            .Where(x => x.Qualification.ID).IsEqualTo(id)
                            .And(x => x.Expiry).IsGreaterThanOrEqualTo(DateTime.Today),
                        x => x.Employee.ID)
                ).ToArray());            
        }
    }
    
    [EntitySecurity(typeof(CanView<LeaveRequest>), typeof(CanEdit<LeaveRequest>), typeof(CanEdit<LeaveRequest>))]
    public class LeaveRequestApproval : Entity, ISequenceable, IRemotable, IPersistent, ILicense<HumanResourcesLicense>
    {
        /// <summary>
        /// EditorSequence puts Employee, Status and Notes in that order in the editor.
        /// </summary>
        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.None)]
        [LookupDefinition(typeof(EmployeeLookup))]
        public EmployeeLink Employee { get => Get<EmployeeLink>(); set => Set(value); }

        [NullEditor]
		[EntityRelationship(DeleteAction.None)]
		public LeaveRequestLink LeaveRequest { get => Get<LeaveRequestLink>(); set => Set(value); }
        
        [EditorSequence(2)]
        public LeaveRequestApprovalStatus Status { get => Get<LeaveRequestApprovalStatus>(); set => Set(value); }
        
        [EditorSequence(3)]
        public string Notes { get => Get<string>(); set => Set(value); }
        
        [NullEditor]
        public bool IsCustom { get => Get<bool>(); set => Set(value); }

        [NullEditor]
        public long Sequence { get => Get<long>(); set => Set(value); }
        
        /// <summary>
        /// Lists the requester's code and name first, then the approver's code and name, then
        /// Status and Notes.
        /// </summary>
        static LeaveRequestApproval()
        {
            DefaultColumns.Add<LeaveRequestApproval>(x => x.LeaveRequest.Employee.Code);
            DefaultColumns.Add<LeaveRequestApproval>(x => x.LeaveRequest.Employee.Name);            
            DefaultColumns.Add<LeaveRequestApproval>(x => x.Employee.Code);
            DefaultColumns.Add<LeaveRequestApproval>(x => x.Employee.Name);
            DefaultColumns.Add<LeaveRequestApproval>(x => x.Status);
            DefaultColumns.Add<LeaveRequestApproval>(x => x.Notes);

        }

        /// <summary>
        /// Every new approval starts as NotYetApproved, before any value is loaded or set.
        /// </summary>
        public LeaveRequestApproval()
        {
            Status = LeaveRequestApprovalStatus.NotYetApproved;
        }

        private class EmployeeLookup : LookupDefinitionGenerator<Employee, LeaveRequestApproval>
        {
            public override Filter<Employee> DefineFilter(LeaveRequestApproval[] items)
            {
                // Excludes the employees already chosen on the approval rows passed in, so the
                // same approver cannot be picked twice.
                return Filter<Employee>.Where(x => x.ID).NotInList(items.ToArray(x => x.Employee.ID));
            }

            public override Columns<LeaveRequestApproval> DefineFilterColumns()
            {
                // Adds Employee.ID to the base columns so the items given to DefineFilter carry
                // the ID it reads.
                return base.DefineFilterColumns().Add(x => x.Employee.ID);
            }
        }
    }
}
