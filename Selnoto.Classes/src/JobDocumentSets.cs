/*
 * Defines persisted records for invoice statuses and for job document sets and their folders, plus
 * lightweight link types that other records use to point at them. Every property uses the same
 * pattern: the getter reads through GetValue, and the setter returns early on an equal value.
 * Otherwise the setter reads the old value through the getter, writes with SetValue, reads the new
 * value back and raises OnPropertyChanged with both. A document set belongs to a job and can sit
 * in a folder and under a parent set. Each folder's Documents count is an aggregate over the sets
 * that point at it. The set's current milestone comes from a child-entity definition that sorts
 * its milestones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Status record for invoices. Viewing is granted through CanView&lt;Invoice&gt;, and both
    /// editing and deleting through CanEdit&lt;Invoice&gt;, so anyone who can edit invoices can
    /// also delete statuses.
    /// </summary>
    [UserTracking("Accounts Receivable")]
    [EntitySecurity(CanView = typeof(CanView<Invoice>), CanEdit = typeof(CanEdit<Invoice>), CanDelete = typeof(CanEdit<Invoice>))]
    public class InvoiceStatus : Entity, IRemotable, IPersistent, IInvoiceStatus, ILicense<AccountsReceivableLicense>
    {
        /// <summary>
        /// Backing fields are passed by reference into GetValue and SetValue. Code outside those
        /// calls should go through the properties so the base class sees every read and write.
        /// </summary>
        private string code;
        private string description;
        private bool approved;
        private bool serviceDefault;
        private bool progressclaimdefault;

        [UniqueCodeEditor]
        [EditorSequence(1)]
        public string Code
        {
            get => GetValue<string>(typeof(string), ref code, nameof(Code));
            set
            {
                // The ordinal comparison is case-sensitive, so changing "ab" to "AB" counts as a
                // change and raises the event. Two nulls compare equal and return early.
                if (String.Equals(code, value, StringComparison.Ordinal))
                    return;
                // The old value is read through the getter before SetValue runs, so the event
                // reports what GetValue returned rather than the raw field.
                var old = Code;
                SetValue<string>(typeof(string), ref code, nameof(Code), value);
                var @new = Code;
                // The event is raised only after SetValue and the re-read, so a handler reading
                // Code already sees the new value.
                OnPropertyChanged(nameof(Code), old, @new);
            }
        }

        [TextBoxEditor(Visible = Visible.Default)]
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue<string>(typeof(string), ref description, nameof(Description));
            set
            {
                if (String.Equals(description, value, StringComparison.Ordinal))
                    return;
                var old = Description;
                SetValue<string>(typeof(string), ref description, nameof(Description), value);
                var @new = Description;
                OnPropertyChanged(nameof(Description), old, @new);
            }
        }

        /// <summary>
        /// The three flags below are optional columns in the editor and are ordered 3 to 5 after
        /// Code and Description.
        /// </summary>
        [CheckBoxEditor(Visible = Visible.Optional)]
        [EditorSequence(3)]
        public bool Approved
        {
            get => GetValue<bool>(typeof(bool), ref approved, nameof(Approved));
            set
            {
                // The early-return check compares against the raw field, while the old value
                // passed to the event comes from the getter.
                if (approved == value)
                    return;
                var old = Approved;
                SetValue<bool>(typeof(bool), ref approved, nameof(Approved), value);
                var @new = Approved;
                OnPropertyChanged(nameof(Approved), old, @new);
            }
        }

        [CheckBoxEditor(Visible = Visible.Optional)]
        [EditorSequence(4)]
        public bool ServiceDefault
        {
            get => GetValue<bool>(typeof(bool), ref serviceDefault, nameof(ServiceDefault));
            set
            {
                if (serviceDefault == value)
                    return;
                var old = ServiceDefault;
                SetValue<bool>(typeof(bool), ref serviceDefault, nameof(ServiceDefault), value);
                var @new = ServiceDefault;
                OnPropertyChanged(nameof(ServiceDefault), old, @new);
            }
        }

        [CheckBoxEditor(Visible = Visible.Optional)]
        [EditorSequence(5)]
        public bool ProgressClaimDefault
        {
            get => GetValue<bool>(typeof(bool), ref progressclaimdefault, nameof(ProgressClaimDefault));
            set
            {
                if (progressclaimdefault == value)
                    return;
                var old = ProgressClaimDefault;
                SetValue<bool>(typeof(bool), ref progressclaimdefault, nameof(ProgressClaimDefault), value);
                var @new = ProgressClaimDefault;
                OnPropertyChanged(nameof(ProgressClaimDefault), old, @new);
            }
        }

        /// <summary>
        /// Shows the status by its Code alone, which is null until a code has been assigned.
        /// </summary>
        public override string ToString()
        {
            return Code;
        }
    }

    /// <summary>
    /// Reference to an InvoiceStatus by ID that also carries Code, Description and Approved under
    /// the same names. ServiceDefault and ProgressClaimDefault are not part of the link. Only the
    /// ID is picked by the user, and the other fields are shown read-only.
    /// </summary>
    public class InvoiceStatusLink : EntityLink<InvoiceStatus>, IInvoiceStatus
    {
        private Guid _ID;
        private string code;
        private string description;
        private bool approved;

        /// <summary>
        /// The user picks the ID from a lookup over InvoiceStatus records. The other fields of this
        /// link have Editable.Disabled, so they cannot be typed in.
        /// </summary>
        [LookupEditor(typeof(InvoiceStatus))]
        public override Guid ID
        {
            get => GetValue<Guid>(typeof(Guid), ref _ID, nameof(ID));
            set
            {
                // Guid compares by value, so assigning the same ID again raises no change event.
                if (_ID == value)
                    return;
                var old = ID;
                SetValue<Guid>(typeof(Guid), ref _ID, nameof(ID), value);
                var @new = ID;
                OnPropertyChanged(nameof(ID), old, @new);
            }
        }

        [CodeEditor(Visible = Visible.Default, Editable = Editable.Disabled)]
        public string Code
        {
            get => GetValue<string>(typeof(string), ref code, nameof(Code));
            set
            {
                if (String.Equals(code, value, StringComparison.Ordinal))
                    return;
                var old = Code;
                SetValue<string>(typeof(string), ref code, nameof(Code), value);
                var @new = Code;
                OnPropertyChanged(nameof(Code), old, @new);
            }
        }

        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Disabled)]
        public string Description
        {
            get => GetValue<string>(typeof(string), ref description, nameof(Description));
            set
            {
                if (String.Equals(description, value, StringComparison.Ordinal))
                    return;
                var old = Description;
                SetValue<string>(typeof(string), ref description, nameof(Description), value);
                var @new = Description;
                OnPropertyChanged(nameof(Description), old, @new);
            }
        }

        /// <summary>
        /// Approved is both hidden and disabled, so it travels with the link without ever appearing
        /// in the editor.
        /// </summary>
        [CheckBoxEditor(Visible = Visible.Hidden, Editable = Editable.Disabled)]
        public bool Approved
        {
            get => GetValue<bool>(typeof(bool), ref approved, nameof(Approved));
            set
            {
                if (approved == value)
                    return;
                var old = Approved;
                SetValue<bool>(typeof(bool), ref approved, nameof(Approved), value);
                var @new = Approved;
                OnPropertyChanged(nameof(Approved), old, @new);
            }
        }
    }
    /// <summary>
    /// Document set under a job, governed by JobDocumentSet permissions and the project management
    /// licence. Delete rights use CanEdit&lt;JobDocument&gt;, the same as edit rights.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<JobDocument>), CanEdit = typeof(CanEdit<JobDocument>), CanDelete = typeof(CanEdit<JobDocument>))]
    public class JobDocumentSet : Entity, IRemotable, IPersistent, IJobDocumentSet, IOneToMany<Job>, ILicense<ProjectManagementLicense>
    {
        /// <summary>
        /// Link-typed fields hold references to other records. Date and Retired are plain DateTime
        /// values with no nullable form.
        /// </summary>
        private JobLink job;
        private JobDocumentSetFolderLink folder;
        private JobDocumentSetLink parent;
        private string code;
        private string description;
        private JobDocumentSetDisciplineLink discipline;
        private JobDocumentSetTypeLink type;
        private DateTime date;
        private EmployeeLink employee;
        private PaperSize size;
        private string scale;
        private JobDocumentSetCategoryLink category;
        private JobITPLink area;
        private DateTime retired;
        private LightJobDocumentSetMileStoneLink currentMileStone;

        /// <summary>
        /// Job, Folder and Parent are all marked DeleteAction.Cascade and have no editor, so they
        /// are set by code rather than typed in.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [NullEditor]
        public JobLink Job
        {
            get => GetValue<JobLink>(typeof(JobLink), ref job, nameof(Job));
            set
            {
                // The static object.Equals handles null on either side before calling the link's
                // own Equals. Whether two separate links with the same ID count as equal depends
                // on EntityLink's Equals.
                if (Equals(job, value))
                    return;
                var old = Job;
                SetValue<JobLink>(typeof(JobLink), ref job, nameof(Job), value);
                var @new = Job;
                OnPropertyChanged(nameof(Job), old, @new);
            }
        }

        [EntityRelationship(DeleteAction.Cascade)]
        [NullEditor]
        public JobDocumentSetFolderLink Folder
        {
            get => GetValue<JobDocumentSetFolderLink>(typeof(JobDocumentSetFolderLink), ref folder, nameof(Folder));
            set
            {
                if (Equals(folder, value))
                    return;
                var old = Folder;
                SetValue<JobDocumentSetFolderLink>(typeof(JobDocumentSetFolderLink), ref folder, nameof(Folder), value);
                var @new = Folder;
                OnPropertyChanged(nameof(Folder), old, @new);
            }
        }

        /// <summary>
        /// A set can point at another set as its parent. This relationship is cascade-marked like
        /// Job and Folder.
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.Cascade)]
        public JobDocumentSetLink Parent
        {
            get => GetValue<JobDocumentSetLink>(typeof(JobDocumentSetLink), ref parent, nameof(Parent));
            set
            {
                if (Equals(parent, value))
                    return;
                var old = Parent;
                SetValue<JobDocumentSetLink>(typeof(JobDocumentSetLink), ref parent, nameof(Parent), value);
                var @new = Parent;
                OnPropertyChanged(nameof(Parent), old, @new);
            }
        }

        /// <summary>
        /// The code is editable here, unlike the disabled Code field on InvoiceStatusLink.
        /// </summary>
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(1)]
        public string Code
        {
            get => GetValue<string>(typeof(string), ref code, nameof(Code));
            set
            {
                if (String.Equals(code, value, StringComparison.Ordinal))
                    return;
                var old = Code;
                SetValue<string>(typeof(string), ref code, nameof(Code), value);
                var @new = Code;
                OnPropertyChanged(nameof(Code), old, @new);
            }
        }

        [TextBoxEditor]
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue<string>(typeof(string), ref description, nameof(Description));
            set
            {
                if (String.Equals(description, value, StringComparison.Ordinal))
                    return;
                var old = Description;
                SetValue<string>(typeof(string), ref description, nameof(Description), value);
                var @new = Description;
                OnPropertyChanged(nameof(Description), old, @new);
            }
        }

        /// <summary>
        /// Discipline and Type have no editor attribute and only an editor sequence of 3 and 4.
        /// </summary>
        [EditorSequence(3)]
        public JobDocumentSetDisciplineLink Discipline
        {
            get => GetValue<JobDocumentSetDisciplineLink>(typeof(JobDocumentSetDisciplineLink), ref discipline, nameof(Discipline));
            set
            {
                if (Equals(discipline, value))
                    return;
                var old = Discipline;
                SetValue<JobDocumentSetDisciplineLink>(typeof(JobDocumentSetDisciplineLink), ref discipline, nameof(Discipline), value);
                var @new = Discipline;
                OnPropertyChanged(nameof(Discipline), old, @new);
            }
        }

        [EditorSequence(4)]
        public JobDocumentSetTypeLink Type
        {
            get => GetValue<JobDocumentSetTypeLink>(typeof(JobDocumentSetTypeLink), ref type, nameof(Type));
            set
            {
                if (Equals(type, value))
                    return;
                var old = Type;
                SetValue<JobDocumentSetTypeLink>(typeof(JobDocumentSetTypeLink), ref type, nameof(Type), value);
                var @new = Type;
                OnPropertyChanged(nameof(Type), old, @new);
            }
        }

        [DateTimeEditor]
        [EditorSequence(5)]
        public DateTime Date
        {
            get => GetValue<DateTime>(typeof(DateTime), ref date, nameof(Date));
            set
            {
                // DateTime.Equals compares ticks only, so changing just the Kind of an otherwise
                // equal date raises no event.
                if (DateTime.Equals(date, value))
                    return;
                var old = Date;
                SetValue<DateTime>(typeof(DateTime), ref date, nameof(Date), value);
                var @new = Date;
                OnPropertyChanged(nameof(Date), old, @new);
            }
        }

        /// <summary>
        /// The Caption attribute overrides the label shown for Employee.
        /// </summary>
        [Caption("Assigned To")]
        [EditorSequence(6)]
        public EmployeeLink Employee
        {
            get => GetValue<EmployeeLink>(typeof(EmployeeLink), ref employee, nameof(Employee));
            set
            {
                if (Equals(employee, value))
                    return;
                var old = Employee;
                SetValue<EmployeeLink>(typeof(EmployeeLink), ref employee, nameof(Employee), value);
                var @new = Employee;
                OnPropertyChanged(nameof(Employee), old, @new);
            }
        }

        /// <summary>
        /// Size and the properties after it are numbered inside a separate "Advanced" sequence
        /// group, starting again at 1. Size is edited as a choice from the PaperSize enum.
        /// </summary>
        [EnumLookupEditor(typeof(PaperSize))]
        [EditorSequence("Advanced", 1)]
        public PaperSize Size
        {
            get => GetValue<PaperSize>(typeof(PaperSize), ref size, nameof(Size));
            set
            {
                if (size == value)
                    return;
                var old = Size;
                SetValue<PaperSize>(typeof(PaperSize), ref size, nameof(Size), value);
                var @new = Size;
                OnPropertyChanged(nameof(Size), old, @new);
            }
        }

        [CodeEditor(Editable = Editable.Enabled)]
        [EditorSequence("Advanced", 2)]
        public string Scale
        {
            get => GetValue<string>(typeof(string), ref scale, nameof(Scale));
            set
            {
                if (String.Equals(scale, value, StringComparison.Ordinal))
                    return;
                var old = Scale;
                SetValue<string>(typeof(string), ref scale, nameof(Scale), value);
                var @new = Scale;
                OnPropertyChanged(nameof(Scale), old, @new);
            }
        }

        [EditorSequence("Advanced", 3)]
        public JobDocumentSetCategoryLink Category
        {
            get => GetValue<JobDocumentSetCategoryLink>(typeof(JobDocumentSetCategoryLink), ref category, nameof(Category));
            set
            {
                if (Equals(category, value))
                    return;
                var old = Category;
                SetValue<JobDocumentSetCategoryLink>(typeof(JobDocumentSetCategoryLink), ref category, nameof(Category), value);
                var @new = Category;
                OnPropertyChanged(nameof(Category), old, @new);
            }
        }

        /// <summary>
        /// Area choices come from the nested JobITPLookup, which narrows the candidates to the
        /// set's own job.
        /// </summary>
        [LookupDefinition(typeof(JobITPLookup))]
        [EditorSequence("Advanced", 4)]
        public JobITPLink Area
        {
            get => GetValue<JobITPLink>(typeof(JobITPLink), ref area, nameof(Area));
            set
            {
                if (Equals(area, value))
                    return;
                var old = Area;
                SetValue<JobITPLink>(typeof(JobITPLink), ref area, nameof(Area), value);
                var @new = Area;
                OnPropertyChanged(nameof(Area), old, @new);
            }
        }

        /// <summary>
        /// Retired has no editor attribute, only its position in the Advanced group.
        /// </summary>
        [EditorSequence("Advanced", 5)]
        public DateTime Retired
        {
            get => GetValue<DateTime>(typeof(DateTime), ref retired, nameof(Retired));
            set
            {
                if (DateTime.Equals(retired, value))
                    return;
                var old = Retired;
                SetValue<DateTime>(typeof(DateTime), ref retired, nameof(Retired), value);
                var @new = Retired;
                OnPropertyChanged(nameof(Retired), old, @new);
            }
        }

        /// <summary>
        /// The current milestone is defined by the JobDocumentSetCurrentMileStone class, which
        /// supplies the sort order and the parent key used to pick milestones for this set.
        /// </summary>
        [ChildEntity(typeof(JobDocumentSetCurrentMileStone))]
        public LightJobDocumentSetMileStoneLink CurrentMileStone
        {
            get => GetValue<LightJobDocumentSetMileStoneLink>(typeof(LightJobDocumentSetMileStoneLink), ref currentMileStone, nameof(CurrentMileStone));
            set
            {
                if (Equals(currentMileStone, value))
                    return;
                var old = CurrentMileStone;
                SetValue<LightJobDocumentSetMileStoneLink>(typeof(LightJobDocumentSetMileStoneLink), ref currentMileStone, nameof(CurrentMileStone), value);
                var @new = CurrentMileStone;
                OnPropertyChanged(nameof(CurrentMileStone), old, @new);
            }
        }

        /// <summary>
        /// Only Scale and Size get starting values here. Assigning the fields directly bypasses the
        /// setters, so construction raises no change events.
        /// </summary>
        public JobDocumentSet()
        {
            scale = "";
            size = PaperSize.NotSet;
        }

        /// <summary>
        /// Lookup generator for Area that limits the JobITP candidates to those of the edited set's
        /// job.
        /// </summary>
        private class JobITPLookup : LookupDefinitionGenerator<JobITP, JobDocumentSet>
        {
            public override Filter<JobITP> DefineFilter(JobDocumentSet[] items)
            {
                // Only the first edited item is used. When two sets from different jobs are edited
                // together, only the first set's job filters the list. An empty array gives
                // Guid.Empty, so the filter then matches only ITPs whose Job.ID is Guid.Empty.
                var job = items.FirstOrDefault()?.Job.ID ?? Guid.Empty;
                return Filter<JobITP>.Where(x => x.Job.ID).IsEqualTo(job);
            }

            /// <summary>
            /// Declares Job.ID as the only JobDocumentSet column the filter depends on, which
            /// matches the single value DefineFilter reads.
            /// </summary>
            public override Columns<JobDocumentSet> DefineFilterColumns()
            {
                return Columns.None<JobDocumentSet>().Add(x => x.Job.ID);
            }
        }
    }
    /// <summary>
    /// Child-entity definition that selects milestone records for a document set by parent key and
    /// order.
    /// </summary>
    public class JobDocumentSetCurrentMileStone : IChildEntityDefinition<JobDocumentSetMileStone>
    {
        /// <summary>
        /// Orders milestones by Type.Sequence descending, then by Created descending. For
        /// milestones with sequences 1, 3 and 3, the sequence-3 milestone created later comes
        /// first, then the other sequence-3 milestone, then the sequence-1 one.
        /// </summary>
        public SortOrder<JobDocumentSetMileStone> Sort { get; set; } = new SortOrder<JobDocumentSetMileStone>(x => x.Type.Sequence, SortDirection.Descending).ThenBy(x => x.Created, SortDirection.Descending);

        /// <summary>
        /// Filter has no initializer, so it stays null unless a caller sets it.
        /// </summary>
        public Filter<JobDocumentSetMileStone> Filter { get; set; }

        /// <summary>
        /// Milestones are matched to their set through DocumentSet.ID.
        /// </summary>
        public Expression<Func<JobDocumentSetMileStone, Guid>> Parent => x => x.DocumentSet.ID;
    }

    /// <summary>
    /// Aggregate that counts JobDocumentSet records per JobDocumentSetFolder. Its result is stored
    /// in the folder's Documents property.
    /// </summary>
    public class JobDocumentSetFolderDocumentCount : CoreAggregate<JobDocumentSetFolder, JobDocumentSet, Guid>
    {
        public override Expression<Func<JobDocumentSet, Guid>> Aggregate => x => x.ID;

        /// <summary>
        /// The calculation is a count over set IDs, so the result is the number of matching sets,
        /// not a sum of any values.
        /// </summary>
        public override AggregateCalculation Calculation => AggregateCalculation.Count;

        /// <summary>
        /// The getter builds a new dictionary on each access. Its single entry joins each set's
        /// Folder.ID to the folder's ID, so only sets placed directly in a folder count toward it.
        /// Sets in its child folders carry the child's ID and are not included.
        /// </summary>
        public override Dictionary<Expression<Func<JobDocumentSet, object>>, Expression<Func<JobDocumentSetFolder, object>>> Links => new()
        {
            { JobDocumentSet => JobDocumentSet.Folder.ID, JobDocumentSetFolder => JobDocumentSetFolder.ID }
        };
    }
    /// <summary>
    /// Folder record under a job, governed by the same JobDocument permissions and licence as
    /// document sets. Folders can nest through Parent.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<JobDocument>), CanEdit = typeof(CanEdit<JobDocument>), CanDelete = typeof(CanEdit<JobDocument>))]
    public class JobDocumentSetFolder : Entity, IRemotable, IPersistent, IJobDocumentSetFolder, IOneToMany<Job>, ILicense<ProjectManagementLicense>
    {
        private JobLink job;
        private JobDocumentSetFolderLink parent;
        private string name;
        private int documents;

        [EntityRelationship(DeleteAction.Cascade)]
        [NullEditor]
        public JobLink Job
        {
            get => GetValue<JobLink>(typeof(JobLink), ref job, nameof(Job));
            set
            {
                if (Equals(job, value))
                    return;
                var old = Job;
                SetValue<JobLink>(typeof(JobLink), ref job, nameof(Job), value);
                var @new = Job;
                OnPropertyChanged(nameof(Job), old, @new);
            }
        }

        /// <summary>
        /// A self-referencing parent link builds the folder tree. Like Job, it is cascade-marked
        /// and hidden from the editor.
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.Cascade)]
        public JobDocumentSetFolderLink Parent
        {
            get => GetValue<JobDocumentSetFolderLink>(typeof(JobDocumentSetFolderLink), ref parent, nameof(Parent));
            set
            {
                if (Equals(parent, value))
                    return;
                var old = Parent;
                SetValue<JobDocumentSetFolderLink>(typeof(JobDocumentSetFolderLink), ref parent, nameof(Parent), value);
                var @new = Parent;
                OnPropertyChanged(nameof(Parent), old, @new);
            }
        }

        /// <summary>
        /// Name is the only user-edited field, and it appears first in editor order.
        /// </summary>
        [TextBoxEditor]
        [EditorSequence(1)]
        public string Name
        {
            get => GetValue<string>(typeof(string), ref name, nameof(Name));
            set
            {
                if (String.Equals(name, value, StringComparison.Ordinal))
                    return;
                var old = Name;
                SetValue<string>(typeof(string), ref name, nameof(Name), value);
                var @new = Name;
                OnPropertyChanged(nameof(Name), old, @new);
            }
        }

        /// <summary>
        /// Documents has no editor and is declared as the result of
        /// JobDocumentSetFolderDocumentCount. Its setter still runs the usual change check and
        /// event when the value is written.
        /// </summary>
        [NullEditor]
        [Aggregate(typeof(JobDocumentSetFolderDocumentCount))]
        public int Documents
        {
            get => GetValue<int>(typeof(int), ref documents, nameof(Documents));
            set
            {
                if (documents == value)
                    return;
                var old = Documents;
                SetValue<int>(typeof(int), ref documents, nameof(Documents), value);
                var @new = Documents;
                OnPropertyChanged(nameof(Documents), old, @new);
            }
        }
    }

    /// <summary>
    /// Reference to a folder by ID that also carries the folder's Name. Document sets use it to
    /// record which folder they sit in.
    /// </summary>
    public class JobDocumentSetFolderLink : EntityLink<JobDocumentSetFolder>, IJobDocumentSetFolder
    {
        private Guid _ID;
        private string name;

        /// <summary>
        /// Unlike InvoiceStatusLink, the ID here has no lookup editor, so the folder is assigned by
        /// code.
        /// </summary>
        [NullEditor]
        public override Guid ID
        {
            get => GetValue<Guid>(typeof(Guid), ref _ID, nameof(ID));
            set
            {
                if (_ID == value)
                    return;
                var old = ID;
                SetValue<Guid>(typeof(Guid), ref _ID, nameof(ID), value);
                var @new = ID;
                OnPropertyChanged(nameof(ID), old, @new);
            }
        }

        public string Name
        {
            get => GetValue<string>(typeof(string), ref name, nameof(Name));
            set
            {
                if (String.Equals(name, value, StringComparison.Ordinal))
                    return;
                var old = Name;
                SetValue<string>(typeof(string), ref name, nameof(Name), value);
                var @new = Name;
                OnPropertyChanged(nameof(Name), old, @new);
            }
        }
    }
}
