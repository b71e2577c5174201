/*
 * Defines the Job entity, whose fields are each wrapped in a property that reads through GetValue
 * and writes through SetValue. Every setter first compares the stored field with the incoming
 * value and returns early on a match. Otherwise it captures the old value, stores the new one and
 * raises OnPropertyChanged with both. Editor attributes group the properties by page name and
 * sequence number. Init wires edits on the customer's Account and Delivery into this job's Account
 * and SiteAddress. The static constructor registers linked-property paths and default columns, and
 * the AutoIncrement members describe how JobNumber values are generated.
 */
using ObmeLor.Core;
using System;

using ObmeLor.Integration;
using Selnoto.Classes;
using System.Linq.Expressions;


namespace Selnoto.Classes
{
    /// <summary>
    /// The tracking category matches the "Project Management" page name used by the editor
    /// attributes further down.
    /// </summary>
    [ UserTracking("Project Management") ]
    public class Job : Entity, IJob, IPersistent, IRemotable, IScheduleAction, IOneToMany<Schedule>, IStringAutoIncrement<Job>, ILicense<ProjectManagementLicense>, IExportable, IImportable, IMergeable, IDataEntryInstance
    {
        /// <summary>
        /// The Notes setter uses this constant as the property name in its change notification. Its
        /// value equals nameof(Notes), so listeners see the same name either way.
        /// </summary>
        public const string NotesPage = "Notes";

        /// <summary>
        /// Each backing field below is touched only through GetValue and SetValue with a ref, never
        /// assigned directly, apart from NotesValue in the constructor.
        /// </summary>
        private string JobNumberValue;
        private string NameValue;
        private DateTime DateValue;
        private ProjectTypeLink ProjectTypeValue;
        private JobType JobTypeValue;
        private CustomerLink CustomerValue;
        private Address SiteAddressValue;
        private ContactLink ContactValue;
        private string ClientReferenceValue;
        private JobStatusLink JobStatusValue;
        private QuoteLink QuoteValue;
        private AccountLink AccountValue;
        private JobRetention RetentionValue;
        private string[] NotesValue;
        private string URLValue;
        private string ColorValue;
        private DateTime DataEnteredValue;
        private string SourceRefValue;
        private EmployeeLink ProjectLeadValue;
        private EmployeeLink DraftingLeadValue;
        private EmployeeLink SiteLeadValue;
        private string SetoutsFolderValue;
        private TimeSpan UsualStartValue;
        private TimeSpan UsualFinishValue;
        private TimeSpan AllowableOvertimeValue;
        private ActivityLink UsualActivityValue;
        private DateTime ExpectedCompletionDateValue;
        private DateTime CompletedValue;
        private JobScopeLink DefaultScopeValue;
        private string WorkingDaysValue;
        private TimeSpan LabourHoursValue;
        private ProductStyleLink StyleValue;
        private int AssignmentsValue;
        private int OpenAssignmentsValue;
        private ScheduleLink ScheduleValue;
        private EmployeeLink ManagerLinkValue;
        private EmployeeLink EmployeeLinkValue;

        /// <summary>
        /// Seeds Notes with an empty array, so a freshly built job starts with zero notes rather
        /// than a null field.
        /// </summary>
        public Job()
        {
            NotesValue = Array.Empty<string>();
        }
        
        #region Main Tab
        
        /// <summary>
        /// Sequence 0 puts the job number first on the main page; the editor attribute keeps it
        /// visible and editable.
        /// </summary>
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence( 0 )]
        public string JobNumber
        {
            get => GetValue<string>( ref JobNumberValue );
            set
            {
                // The ordinal comparison is case- and culture-sensitive, so changing "a1" to "A1"
                // counts as a change. Two nulls compare equal, so assigning null over null raises
                // nothing.
                if( string.Equals( JobNumberValue, value, StringComparison.Ordinal ) ) return;
                // The old value is read through the getter before SetValue, so the notification
                // carries the value as GetValue reports it, not just the raw field.
                var oldValue = JobNumber;
                SetValue( ref JobNumberValue, value );
                OnPropertyChanged( nameof(JobNumber), oldValue, JobNumber );
            }
        }

        [ TextBoxEditor ]
        [ EditorSequence( 1 ) ]
        public string Name
        {
            get => GetValue<string>( ref NameValue );
            set
            {
                if( string.Equals( NameValue, value, StringComparison.Ordinal ) ) return;
                var oldValue = Name;
                SetValue( ref NameValue, value );
                OnPropertyChanged( nameof(Name), oldValue, Name );
            }
        }

        [EditorSequence( 2 )]
        [DateEditor]
        public DateTime Date
        {
            get => GetValue<DateTime>( ref DateValue );
            set
            {
                // DateTime.Equals compares ticks only, so two values differing only in Kind are
                // treated as equal and no notification is raised.
                if( DateTime.Equals( DateValue, value ) ) return;
                var oldValue = Date;
                SetValue( ref DateValue, value );
                // The name is passed as a literal here, unlike the nameof used above. A rename of
                // this property must update the string by hand.
                OnPropertyChanged( "Date", oldValue, Date );
            }
        }

        [EditorSequence( 3 )]
        public ProjectTypeLink ProjectType
        {
            get => GetValue<ProjectTypeLink>( ref ProjectTypeValue );
            set
            {
                // The static object.Equals handles null on either side and otherwise defers to the
                // link's own Equals. Replacing a link with an equal one is therefore a no-op.
                if( Equals( ProjectTypeValue, value ) ) return;
                var oldValue = ProjectType;
                SetValue( ref ProjectTypeValue, value );
                OnPropertyChanged( nameof(ProjectType), oldValue, ProjectType );
            }
        }

        /// <summary>
        /// The error flag makes any direct source reference fail to compile, so the property can
        /// only be reached by means other than ordinary code. It is also kept read-only in the
        /// editor.
        /// </summary>
        [Obsolete("Replaced by ProjectType", true)]
        [Editable( Editable.Disabled ) ]
        public JobType JobType
        {
            get => GetValue<JobType>( ref JobTypeValue );
            set
            {
                // Unlike the other setters, this one uses the == operator rather than Equals to
                // detect a change.
                if( JobTypeValue == value ) return;
                var oldValue = JobType;
                SetValue( ref JobTypeValue, value );
                OnPropertyChanged( "JobType", oldValue, JobType );
            }
        }

        /// <summary>
        /// The Customer the Job belongs to.
        /// </summary>
        [EditorSequence(4)]
        [RequiredColumn]
        public CustomerLink Customer
        {
            get => GetValue<CustomerLink>( ref CustomerValue );
            set
            {
                if( Equals( CustomerValue, value ) ) return;
                var oldValue = Customer;
                SetValue( ref CustomerValue, value );
                OnPropertyChanged( "Customer", oldValue, Customer );
            }
        }

        /// <summary>
        /// The Address on the job ( where does the Job take place? )
        /// </summary>
        [EditorSequence( 5 )]
        [ AddressEditor( true ) ]
        public Address SiteAddress
        {
            get => GetValue<Address>( ref SiteAddressValue );
            set
            {
                // The comparison uses the field, but the notification reads the new value back
                // through the getter into a local before raising.
                if( Equals( SiteAddressValue, value ) ) return;

                var oldValue = SiteAddress;
                SetValue( ref SiteAddressValue, value );
                var newValue = SiteAddress;

                OnPropertyChanged( "SiteAddress", oldValue, newValue );
            }
        }
        
        /// <summary>
        /// The customer's contact on the Job
        /// </summary>
        [EditorSequence( 6 )]
        public ContactLink Contact
        {
            get => GetValue<ContactLink>( ref ContactValue );
            set
            {
                // Contact.ID is registered in the static constructor as linked to
                // Customer.DefaultContact.ID.
                if( Equals( ContactValue, value ) ) return;
                var oldValue = Contact;
                SetValue( ref ContactValue, value );
                OnPropertyChanged( "Contact", oldValue, Contact );
            }
        }
        
        

        [EditorSequence( 7 )]
        [TextBoxEditor]
        public string ClientReference
        {
            get => GetValue<string>( ref ClientReferenceValue );
            set
            {
                // Same ordinal rule as JobNumber: case changes count as edits.
                if( string.Equals( ClientReferenceValue, value, StringComparison.Ordinal ) ) return;
                var oldValue = ClientReference;
                SetValue( ref ClientReferenceValue, value );
                OnPropertyChanged( "ClientReference", oldValue, ClientReference );
            }
        }

        [EditorSequence( 8 )]
        public JobStatusLink JobStatus
        {
            get => GetValue<JobStatusLink>( ref JobStatusValue );
            set
            {
                if( Equals( JobStatusValue, value ) ) return;
                var oldValue = JobStatus;
                SetValue( ref JobStatusValue, value );
                OnPropertyChanged( "JobStatus", oldValue, JobStatus );
            }
        }
        
        
        /// <summary>
        /// Disabled in the editor, so users cannot change it there, but code can still assign it
        /// and the setter notifies as usual.
        /// </summary>
        [EditorSequence( 9 )]
        [Editable( Editable.Disabled ) ]
        public QuoteLink Quote
        {
            get => GetValue<QuoteLink>( ref QuoteValue );
            set
            {
                if( Equals( QuoteValue, value ) ) return;
                var oldValue = Quote;
                SetValue( ref QuoteValue, value );
                OnPropertyChanged( "Quote", oldValue, Quote );
            }
        }
        #endregion

        #region Accounts Tab
        

        /// <summary>
        /// The string argument names the editor page. The caption shows this link as "Bill To"
        /// rather than by its property name.
        /// </summary>
        [ EditorSequence( "Accounts", 1 )]
        [Caption( "Bill To" )]
        [RequiredColumn]
        public AccountLink Account
        {
            get => GetValue<AccountLink>( ref AccountValue );
            set
            {
                // Account.ID is linked to Customer.Account.ID in the static constructor.
                // Account_PropertyChanged also copies ID, Code and Name when those change on the
                // customer's account.
                if( Equals( AccountValue, value ) ) return;
                var oldValue = Account;
                SetValue( ref AccountValue, value );
                OnPropertyChanged( "Account", oldValue, Account );
            }
        }

        [EditorSequence( "Accounts", 2 )]
        public JobRetention Retention
        {
            get => GetValue<JobRetention>( ref RetentionValue );
            set
            {
                if( Equals( RetentionValue, value ) ) return;
                var oldValue = Retention;
                SetValue( ref RetentionValue, value );
                OnPropertyChanged( "Retention", oldValue, Retention );
            }
        }

        #endregion

        #region Notes Editor
        
        /// <summary>
        /// Sequence 1 on the "Notes" page. The page name is written as a literal here, while the
        /// setter notification uses the NotesPage constant.
        /// </summary>
        [ NotesEditor ]
        [ EditorSequence( "Notes", 1 ) ]
        public string[] Notes
        {
            get => GetValue<string[]>( ref NotesValue );
            set
            {
                // string[] does not override Equals, so this is reference equality. Assigning a
                // new array with identical contents still raises a change. Editing elements of the
                // existing array in place raises nothing.
                if( Equals( NotesValue, value ) ) return;
                var oldValue = Notes;
                SetValue( ref NotesValue, value );
                // Notes is the one setter that names its property through the NotesPage constant.
                OnPropertyChanged( NotesPage, oldValue, Notes );
            }
        }
        #endregion

        #region Other
        
        [ TextBoxEditor ]
        [ EditorSequence( "Other", 1 ) ]
        public string URL
        {
            get => GetValue<string>( ref URLValue );
            set
            {
                if( string.Equals( URLValue, value, StringComparison.Ordinal ) ) return;
                var oldValue = URL;
                SetValue( ref URLValue, value );
                OnPropertyChanged( "URL", oldValue, URL );
            }
        }
        
        /// <summary>
        /// Stored as a string and edited with the colour editor; the setter applies the same
        /// ordinal comparison as other strings.
        /// </summary>
        [ ColorEditor ]
        [ EditorSequence( "Other", 2 ) ]
        public string Color
        {
            get => GetValue<string>( ref ColorValue );
            set
            {
                if( string.Equals( ColorValue, value, StringComparison.Ordinal ) ) return;
                var oldValue = Color;
                SetValue( ref ColorValue, value );
                OnPropertyChanged( "Color", oldValue, Color );
            }
        }
        
        /// <summary>
        /// Edited with the timestamp editor on the "Other" page; change detection follows the same
        /// DateTime tick comparison as Date.
        /// </summary>
        [ EditorSequence( "Other", 3 ) ]
        [TimestampEditor]
        public DateTime DataEntered
        {
            get => GetValue<DateTime>( ref DataEnteredValue );
            set
            {
                if( DateTime.Equals( DataEnteredValue, value ) ) return;
                var oldValue = DataEntered;
                SetValue( ref DataEnteredValue, value );
                OnPropertyChanged( "DataEntered", oldValue, DataEntered );
            }
        }

        [ EditorSequence( "Other", 4 ) ]
        [ TextBoxEditor ]
        public string SourceRef
        {
            get => GetValue<string>( ref SourceRefValue );
            set
            {
                if( string.Equals( SourceRefValue, value, StringComparison.Ordinal ) ) return;
                var oldValue = SourceRef;
                SetValue( ref SourceRefValue, value );
                OnPropertyChanged( "SourceRef", oldValue, SourceRef );
            }
        }
        #endregion

        #region Project Management

        /// <summary>
        /// The first of three employee links on this page. Each has a caption that adds a space to
        /// its property name.
        /// </summary>
        [EditorSequence( "Project Management" , 1 )]
        [Caption( "Project Lead" )]
        public EmployeeLink ProjectLead
        {
            get => GetValue<EmployeeLink>( ref ProjectLeadValue );
            set
            {
                if( Equals( ProjectLeadValue, value ) ) return;
                var oldValue = ProjectLead;
                SetValue( ref ProjectLeadValue, value );
                OnPropertyChanged( "ProjectLead", oldValue, ProjectLead );
            }
        }
        
        [EditorSequence( "Project Management" , 2 )]
        [Caption( "Drafting Lead" )]
        public EmployeeLink DraftingLead
        {
            get => GetValue<EmployeeLink>( ref DraftingLeadValue );
            set
            {
                if( Equals( DraftingLeadValue, value ) ) return;
                var oldValue = DraftingLead;
                SetValue( ref DraftingLeadValue, value );
                OnPropertyChanged( "DraftingLead", oldValue, DraftingLead );
            }
        }
        
        [EditorSequence( "Project Management" , 3 )]
        [Caption( "Site Lead" )]
        public EmployeeLink SiteLead
        {
            get => GetValue<EmployeeLink>( ref SiteLeadValue );
            set
            {
                if( Equals( SiteLeadValue, value ) ) return;
                var oldValue = SiteLead;
                SetValue( ref SiteLeadValue, value );
                OnPropertyChanged( "SiteLead", oldValue, SiteLead );
            }
        }
        
        [ TextBoxEditor]
        [EditorSequence( "Project Management" , 4 )]
        public string SetoutsFolder
        {
            get => GetValue<string>( ref SetoutsFolderValue );
            set
            {
                if( string.Equals( SetoutsFolderValue, value, StringComparison.Ordinal ) ) return;
                var oldValue = SetoutsFolder;
                SetValue( ref SetoutsFolderValue, value );
                OnPropertyChanged( "SetoutsFolder", oldValue, SetoutsFolder );
            }
        }

        /// <summary>
        /// UsualStart and UsualFinish both use sequence 5 on this page, so this attribute alone
        /// does not fix their order.
        /// </summary>
        [EditorSequence( "Project Management" , 5 )]
        [ TimeOfDayEditor]
        public TimeSpan UsualStart
        {
            get => GetValue<TimeSpan>( ref UsualStartValue );
            set
            {
                if( TimeSpan.Equals( UsualStartValue, value ) ) return;
                var oldValue = UsualStart;
                SetValue( ref UsualStartValue, value );
                OnPropertyChanged( "UsualStart", oldValue, UsualStart );
            }
        }
        
        [EditorSequence( "Project Management" , 5 )]
        [ TimeOfDayEditor ]
        public TimeSpan UsualFinish
        {
            get => GetValue<TimeSpan>( ref UsualFinishValue );
            set
            {
                if( TimeSpan.Equals( UsualFinishValue, value ) ) return;
                var oldValue = UsualFinish;
                SetValue( ref UsualFinishValue, value );
                OnPropertyChanged( "UsualFinish", oldValue, UsualFinish );
            }
        }

        /// <summary>
        /// A duration rather than a time of day, hence the different editor from UsualStart and
        /// UsualFinish.
        /// </summary>
        [EditorSequence( "Project Management" , 6 )]
        [DurationEditor]
        public TimeSpan AllowableOvertime
        {
            get => GetValue<TimeSpan>( ref AllowableOvertimeValue );
            set
            {
                if( TimeSpan.Equals( AllowableOvertimeValue, value ) ) return;
                var oldValue = AllowableOvertime;
                SetValue( ref AllowableOvertimeValue, value );
                OnPropertyChanged( "AllowableOvertime", oldValue, AllowableOvertime );
            }
        }
        
        [EditorSequence( "Project Management" , 7 )]
        public ActivityLink UsualActivity
        {
            get => GetValue<ActivityLink>( ref UsualActivityValue );
            set
            {
                if (Equals(UsualActivityValue, value)) return;
                var oldValue = UsualActivity;
                SetValue( ref UsualActivityValue, value );
                OnPropertyChanged( "UsualActivity", oldValue, UsualActivity );
            }
        }

        /// <summary>
        /// ExpectedCompletionDate and Completed share sequence 8 as well.
        /// </summary>
        [EditorSequence( "Project Management" , 8 )]
        public DateTime ExpectedCompletionDate
        {
            get => GetValue<DateTime>( ref ExpectedCompletionDateValue );
            set
            {
                if( DateTime.Equals( ExpectedCompletionDateValue, value ) ) return;
                var oldValue = ExpectedCompletionDate;
                SetValue( ref ExpectedCompletionDateValue, value );
                OnPropertyChanged( nameof(ExpectedCompletionDate), oldValue, ExpectedCompletionDate );
            }
        }
        
        [EditorSequence( "Project Management" , 8 )]
        public DateTime Completed
        {
            get => GetValue<DateTime>( ref CompletedValue );
            set
            {
                if( DateTime.Equals( CompletedValue, value ) ) return;
                var oldValue = Completed;
                SetValue( ref CompletedValue, value );
                OnPropertyChanged( nameof(Completed), oldValue, Completed );
            }
        }

        /// <summary>
        /// Supplies the lookup for DefaultScope, limiting the choice to approved scopes of the job
        /// being edited.
        /// </summary>
        class JobScopeLookup : LookupDefinitionGenerator<JobScope,Job>
        {
            /// <summary>
            /// Builds the scope filter from the jobs being edited. The filter keeps only scopes
            /// whose Job.ID matches and whose status is approved.
            /// </summary>
            public override Filter<JobScope> DefineFilter(Job[]? items)
            {
                // A null array gives a null length, which is not equal to 1. So null, empty or
                // multi-job selections all yield a null job. For example, editing two jobs at once
                // gives Filter.None and no scopes to pick from.
                var job = items?.Length == 1 ? items[ 0 ] : null;
                if( job is null ) return Filter.None<JobScope>();
                return 
                    Filter<JobScope>
                        .Where( x => x.Job.ID )
                        .IsEqualTo( job.ID )
                        .And<bool>( x => x.Status.Approved )
                        .IsEqualTo( true );
            }

            /// <summary>
            /// Only the job's ID is requested, which is the only job field DefineFilter reads.
            /// </summary>
            public override Columns<Job> DefineFilterColumns() => Columns.None<Job>().Add( x => x.ID );
        }
        /// <summary>
        /// Ties DefaultScope to the nested lookup class above, so its choices depend on the job's
        /// ID.
        /// </summary>
        [ LookupDefinition( typeof(JobScopeLookup) ) ]
        [EditorSequence( "Project Management" , 10 )]
        public JobScopeLink DefaultScope
        {
            get => GetValue<JobScopeLink>( ref DefaultScopeValue );
            set
            {
                if( Equals( DefaultScopeValue, value ) ) return;
                var oldValue = DefaultScope;
                SetValue( ref DefaultScopeValue, value );
                OnPropertyChanged( nameof(DefaultScope), oldValue, DefaultScope );
            }
        }        
        
        /// <summary>
        /// An empty caption on its own "Job Working Days" page. The working days are kept as one
        /// string handled by the dedicated editor.
        /// </summary>
        [ EditorSequence( "Job Working Days", 1 ) ]
        [ Caption( "" ) ]
        [WorkingDaysEditor]
        public string WorkingDays
        {
            get => GetValue<string>( ref WorkingDaysValue );
            set
            {
                if( string.Equals( WorkingDaysValue, value, StringComparison.Ordinal ) ) return;
                var oldValue = WorkingDays;
                SetValue( ref WorkingDaysValue, value );
                OnPropertyChanged( "WorkingDays", oldValue, WorkingDays );
            }
        }

        /// <summary>
        /// Hidden from editing through the editor attribute, but still stored and notified like the
        /// other TimeSpan properties.
        /// </summary>
        [TimeOfDayEditor(Editable = Editable.Hidden)]
        public TimeSpan LabourHours
        {
            get => GetValue<TimeSpan>( ref LabourHoursValue );
            set
            {
                if( TimeSpan.Equals( LabourHoursValue, value ) ) return;
                var oldValue = LabourHours;
                SetValue( ref LabourHoursValue, value );
                OnPropertyChanged( "LabourHours", oldValue, LabourHours );
            }
        }
        
        #endregion

        #region Miscellaneous

        /// <summary>
        /// The null editor keeps this property out of the editing UI, while the setter still stores
        /// and notifies normally.
        /// </summary>
        [ NullEditor ]
        [Obsolete("Why does this even exist?")]
        public ProductStyleLink Style
        {
            get => GetValue<ProductStyleLink>( ref StyleValue );
            set
            {
                if( Equals( StyleValue, value ) ) return;
                var oldValue = Style;
                SetValue( ref StyleValue, value );
                OnPropertyChanged( "Style", oldValue, Style );
            }
        }

        /// <summary>
        /// The value is described by the aggregate type named in the attribute. The setter just
        /// stores whatever it is given and uses == for the int comparison.
        /// </summary>
        [NullEditor]
        [Aggregate(typeof(JobAssignmentCount))]
        public int Assignments
        {
            get => GetValue<int>( ref AssignmentsValue );
            set
            {
                if( AssignmentsValue == value ) return;
                var oldValue = Assignments;
                SetValue( ref AssignmentsValue, value );
                OnPropertyChanged( "Assignments", oldValue, Assignments );
            }
        }
        
        /// <summary>
        /// Same pattern as Assignments, driven by a different aggregate type.
        /// </summary>
        [NullEditor]
        [Aggregate(typeof(JobOpenAssignmentCount))]
        public int OpenAssignments
        {
            get => GetValue<int>( ref OpenAssignmentsValue );
            set
            {
                if( OpenAssignmentsValue == value ) return;
                var oldValue = OpenAssignments;
                SetValue( ref OpenAssignmentsValue, value );
                OnPropertyChanged( "OpenAssignments", oldValue, OpenAssignments );
            }
        }

        #endregion

        #region Schedule
        [ NullEditor ]
        public ScheduleLink Schedule
        {
            get => GetValue<ScheduleLink>(ref ScheduleValue);
            set
            {
                // The equality check runs on the raw field before anything is captured, so an
                // equal link raises neither notification.
                if( Equals( ScheduleValue, value ) ) return;
                var oldValue = Schedule;
                // Captured before SetValue so the ScheduleLink notification carries the previous
                // link. ScheduleLink reads Schedule, so reading it afterwards would already return
                // the new value.
                var oldScheduleLink = ScheduleLink;
                SetValue( ref ScheduleValue, value );
                // Two notifications follow each real change: first under the old ScheduleLink
                // name, then under Schedule. Listeners bound to either name stay current.
                OnPropertyChanged( nameof( ScheduleLink ), oldScheduleLink, ScheduleLink );
                OnPropertyChanged( nameof(Schedule), oldValue, Schedule );
            }
        }

        [Obsolete("Replaced by Schedule")]
        [ObsoleteProperty("Schedule")]
        public ScheduleLink ScheduleLink
        {
            // The getter forwards to Schedule, so both names read the same stored link and there
            // is no separate backing field.
            get => Schedule;
            set
            {
                if( Equals( ScheduleLink, value ) )
                    return;
                var oldValue = ScheduleLink;
                OnPropertyChanged( nameof(ScheduleLink), oldValue, ScheduleLink );
            }
        }
        #endregion
        
        /// <summary>
        /// Calls base.Init first, then subscribes to the edit events of the customer's Account and
        /// Delivery objects. Later edits there are then copied into this job's Account and
        /// SiteAddress by the two handlers below.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            Customer.Account.PropertyEdited += Account_PropertyChanged;
            Customer.Delivery.PropertyEdited += Delivery_PropertyChanged;
        }

        private void Delivery_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reads whichever property was edited on the customer's delivery address by name and
            // writes the same-named property on SiteAddress. Both are Address objects, so the
            // names line up. For example, an edit of Delivery.City to "X" sets SiteAddress.City to
            // "X".
            var value = CoreUtils.GetPropertyValue( Customer.Delivery, e.PropertyName );
            CoreUtils.SetPropertyValue( SiteAddress, e.PropertyName, value );
        }
        
        private void Account_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only ID, Code and Name are copied across, matched case-sensitively; edits to any
            // other property of the customer's account are ignored here.
            if( e.PropertyName.Equals( "ID" ) ) Account.ID = Customer.Account.ID;
            if( e.PropertyName.Equals( "Code" ) ) Account.Code = Customer.Account.Code;
            if( e.PropertyName.Equals( "Name" ) ) Account.Name = Customer.Account.Name;
        }

        public override string ToString()
        {
            // For JobNumber "0042" and Name "Warehouse" this gives "0042: Warehouse". A null Name
            // leaves just "0042: ".
            return $"{JobNumber}: {Name}";
        }
        
        
        /// <summary>
        /// Static, so one prefix is shared by every Job instance. The attributes keep it from being
        /// persisted or serialized with a job.
        /// </summary>
        [DoNotPersist]
        [DoNotSerialize]
        public static string? JobNumberPrefix { get; set; }

        /// <summary>
        /// Tells the auto-increment machinery that JobNumber is the field to number.
        /// </summary>
        public Expression<Func<Job, string>> AutoIncrementField()
        {
            return x => x.JobNumber;
        }

        public Filter<Job>? AutoIncrementFilter()
        {
            // No filter is supplied, so numbering is not narrowed to any subset of jobs here.
            return null;
        }

        public string? AutoIncrementPrefix()
        {
            // Returns the shared static prefix, which is null until something sets
            // JobNumberPrefix.
            return JobNumberPrefix;
        }

        public string AutoIncrementFormat()
        {
            // D4 pads to at least four digits: 7 formats as "0007" and 12345 stays "12345", since
            // the width is a minimum, not a cap.
            return "{0:D4}";
        }

        public int AutoIncrementDefault()
        {
            // The default number is 1, which the format above renders as "0001".
            return 1;
        }

        #region Obsolete


        /// <summary>
        /// The error flag blocks any source reference, and the null editor keeps it out of the UI.
        /// Only the stored field and its notification remain.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with ProjectLead", true)]
        public EmployeeLink ManagerLink
        {
            get => GetValue<EmployeeLink>( ref ManagerLinkValue );
            set
            {
                if( Equals( ManagerLinkValue, value ) ) return;
                var oldValue = ManagerLink;
                SetValue( ref ManagerLinkValue, value );
                OnPropertyChanged( "ManagerLink", oldValue, ManagerLink );
            }
        }

        /// <summary>
        /// Same treatment as ManagerLink, for the older single-employee link.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with SiteLead", true)]
        public EmployeeLink EmployeeLink
        {
            get => GetValue<EmployeeLink>( ref EmployeeLinkValue );
            set
            {
                if( Equals( EmployeeLinkValue, value ) ) return;
                var oldValue = EmployeeLink;
                SetValue( ref EmployeeLinkValue, value );
                OnPropertyChanged( "EmployeeLink", oldValue, EmployeeLink );
            }
        }
        #endregion
        
        /// <summary>
        /// Runs once, before the first use of the Job type. Each Register call pairs a path on the
        /// customer with a property of this job: the default contact's ID feeds Contact.ID, and the
        /// delivery address fields feed the matching SiteAddress fields.
        /// </summary>
        static Job()
        {
            LinkedProperties.Register<Job, ContactLink, Guid>( x => x.Customer.DefaultContact, x => x.ID, x => x.Contact.ID );
            LinkedProperties.Register<Job, Address, string>( x => x.Customer.Delivery, x => x.Street, x => x.SiteAddress.Street );
            LinkedProperties.Register<Job, Address, string>( x => x.Customer.Delivery, x => x.City, x => x.SiteAddress.City );
            LinkedProperties.Register<Job, Address, string>( x => x.Customer.Delivery, x => x.PostCode, x => x.SiteAddress.PostCode );
            LinkedProperties.Register<Job, Address, string>( x => x.Customer.Delivery, x => x.State, x => x.SiteAddress.State );
            // The location fields (address text, latitude, longitude, timestamp) are registered
            // one by one, each with its own value type.
            LinkedProperties.Register<Job, Address, string>( x => x.Customer.Delivery, x => x.Location.Address, x => x.SiteAddress.Location.Address );
            LinkedProperties.Register<Job, Address, double>( x => x.Customer.Delivery, x => x.Location.Latitude, x => x.SiteAddress.Location.Latitude);
            LinkedProperties.Register<Job, Address, double>( x => x.Customer.Delivery, x => x.Location.Longitude, x => x.SiteAddress.Location.Longitude );
            LinkedProperties.Register<Job, Address, DateTime>( x => x.Customer.Delivery, x => x.Location.Timestamp, x => x.SiteAddress.Location.Timestamp );
            // Links the customer's account ID to Account.ID; Account_PropertyChanged separately
            // covers Code and Name at run time.
            LinkedProperties.Register<Job, AccountLink, Guid>( x => x.Customer.Account, x => x.ID, x => x.Account.ID );
            
            // Adds JobNumber and Name as default columns. JobNumber also gets the extra arguments
            // 50 and "Job #".
            DefaultColumns.Add<Job>( x => x.JobNumber, 50, "Job #" );
            DefaultColumns.Add<Job>( x => x.Name );
        }

    }
}
