/*
 * Declares a link that identifies a job by ID and carries further job fields, a lookup that lists
 * active jobs with the highest job number first, and an entity that maps a job and a product to a
 * job document set. Every property uses one pattern: the getter reads through GetValue, and the
 * setter returns when the value is unchanged, otherwise keeps the old value, stores the new one
 * with SetValue and raises OnPropertyChanged with both. The mapping's document-set lookup limits
 * choices to sets belonging to the jobs of the mappings being edited.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{

    /// <summary>
    /// Only ID and JobNumber are marked as required columns. ID is edited through a code popup over
    /// Job that is keyed by JobNumber, while the editors of the other fields here are hidden,
    /// disabled or absent.
    /// </summary>
    public class JobLink : EntityLink<Job>, IJobLink
    {
        private Guid _id;

        /// <summary>
        /// Job ID
        /// </summary>
        [SecondaryIndex] [RequiredColumn] [Caption("Job Number")][CodePopupEditor(typeof(Job), CodeColumn = nameof(JobNumber))]
        public override Guid ID
        {
            get => GetValue(ref _id, nameof(ID));
            set
            {
                // Returning early on an equal Guid keeps a repeated assignment from raising a
                // change notification; the same guard opens every setter in this file.
                if (_id == value) return;
                // The old value is read through the getter rather than the field, so the
                // notification reports what a caller would have seen before the change.
                var oldValue = ID;
                SetValue(ref _id, nameof(ID), value);
                // This is raised after SetValue, so the new value passed along is the one read
                // back through the getter.
                OnPropertyChanged(nameof(ID), oldValue, ID);
            }
        }

        private string _name;

        [TextBoxEditor(Editable=Editable.Hidden)]
        public string Name
        {
            get => GetValue(ref _name, nameof(Name));
            set
            {
                // Ordinal comparison treats a change of case, such as "job" to "Job", as a change,
                // while two nulls count as equal and return early.
                if (string.Equals(_name, value, StringComparison.Ordinal)) return;
                var oldValue = Name;
                SetValue(ref _name, nameof(Name), value);
                OnPropertyChanged(nameof(Name), oldValue, Name);
            }
        }

        
        private string _jobNumber;
        
        [CodeEditor(Visible = Visible.Hidden), RequiredColumn]
        public string JobNumber
        {
            get => GetValue(ref _jobNumber, nameof(JobNumber));
            set
            {
                if (string.Equals(_jobNumber, value, StringComparison.Ordinal)) return;
                var oldValue = JobNumber;
                SetValue(ref _jobNumber, nameof(JobNumber), value);
                OnPropertyChanged(nameof(JobNumber), oldValue, JobNumber);
            }
        }

        private DateTime _date;
        
        [DateEditor(Editable = Editable.Disabled)]
        public DateTime Date
        {
            get => GetValue(ref _date, nameof(Date));
            set
            {
                // DateTime equality compares ticks only, so setting the same instant with a
                // different Kind is treated as no change.
                if (_date == value) return;
                var oldValue = Date;
                SetValue(ref _date, nameof(Date), value);
                OnPropertyChanged(nameof(Date), oldValue, Date);
            }
        }
        
        private string _color;
        
        [ColorEditor(Editable = Editable.Hidden)]
        public string Color
        {
            get => GetValue(ref _color, nameof(Color));
            set
            {
                if (string.Equals(_color, value, StringComparison.Ordinal)) return;
                var oldValue = Color;
                SetValue(ref _color, nameof(Color), value);
                OnPropertyChanged(nameof(Color), oldValue, Color);
            }
        }

        private CustomerLink _customer;

        public CustomerLink Customer
        {
            get => GetValue(ref _customer, nameof(Customer));
            set
            {
                // The static object.Equals treats two nulls as equal and otherwise defers to the
                // stored link's Equals, so replacing a link with one that compares equal raises
                // nothing.
                if (Equals(_customer, value)) return;
                var oldValue = Customer;
                SetValue(ref _customer, nameof(Customer), value);
                OnPropertyChanged(nameof(Customer), oldValue, Customer);
            }
        }

        private AccountLink _account;

        public AccountLink Account
        {
            get => GetValue(ref _account, nameof(Account));
            set
            {
                if (Equals(_account, value)) return;
                var oldValue = Account;
                SetValue(ref _account, nameof(Account), value);
                OnPropertyChanged(nameof(Account), oldValue, Account);
            }
        }

        private string _clientReference;

        [TextBoxEditor(Editable = Editable.Disabled)]
        public string ClientReference
        {
            get => GetValue(ref _clientReference, nameof(ClientReference));
            set
            {
                if (string.Equals(_clientReference, value, StringComparison.Ordinal)) return;
                var oldValue = ClientReference;
                SetValue(ref _clientReference, nameof(ClientReference), value);
                OnPropertyChanged(nameof(ClientReference), oldValue, ClientReference);
            }
        }

        private ObmeLor.Core.Address _siteAddress;

        public ObmeLor.Core.Address SiteAddress
        {
            get => GetValue(ref _siteAddress, nameof(SiteAddress));
            set
            {
                if (Equals(_siteAddress, value)) return;
                var oldValue = SiteAddress;
                SetValue(ref _siteAddress, nameof(SiteAddress), value);
                OnPropertyChanged(nameof(SiteAddress), oldValue, SiteAddress);
            }
        }

        private ContactLink _contact;
        
        public ContactLink Contact
        {
            get => GetValue(ref _contact, nameof(Contact));
            set
            {
                if (Equals(_contact, value)) return;
                var oldValue = Contact;
                SetValue(ref _contact, nameof(Contact), value);
                OnPropertyChanged(nameof(Contact), oldValue, Contact);
            }
        }


        private JobStatusLink _jobStatus;

        public JobStatusLink JobStatus
        {
            get => GetValue(ref _jobStatus, nameof(JobStatus));
            set
            {
                if (Equals(_jobStatus, value)) return;
                var oldValue = JobStatus;
                SetValue(ref _jobStatus, nameof(JobStatus), value);
                OnPropertyChanged(nameof(JobStatus), oldValue, JobStatus);
            }
        }

        private JobScopeLink _defaultScope;

        public JobScopeLink DefaultScope
        {
            get => GetValue(ref _defaultScope, nameof(DefaultScope));
            set
            {
                if (Equals(_defaultScope, value)) return;
                var oldValue = DefaultScope;
                SetValue(ref _defaultScope, nameof(DefaultScope), value);
                OnPropertyChanged(nameof(DefaultScope), oldValue, DefaultScope);
            }
        }
    }

    public class JobLookups : EntityLookup<Job>
    {
        public override Columns<Job> DefineColumns()
        {
            // Columns.None starts from an empty set, so only ID, JobNumber and Name are included
            // for the list.
            return Columns.None<Job>()
                .Add(x => x.ID)
                .Add(x => x.JobNumber)
                .Add(x => x.Name);
                
        }

        public override Filter<Job> DefineFilter()
        {
            // Keeps only jobs whose status has Active equal to true, so a job moved to an inactive
            // status drops out of the list.
            return FilterBuilder.IsEqualTo(Filter<Job>.Where(x => x.JobStatus.Active), true);
        }

        public override SortOrder<Job> DefineSortOrder()
        {
            // The sort is descending on the string JobNumber: given "1002" and "1001", "1002" is
            // listed first.
            return new SortOrder<Job>(x => x.JobNumber, SortDirection.Descending);
        }
    }

    /// <summary>
    /// Provides a mapping from a job and product to a set of documents
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
    public class JobProductMapping : Entity, IRemotable, IPersistent, ILicense<ProjectManagementLicense>
    {
        private JobLink _job;
        private string _code;
        private string _description;
        private ProductLink _product;
        private JobDocumentSetLink _documentSet;

        /// <summary>
        /// Code and Description start as empty strings rather than null; Job, Product and the
        /// document set get no value here.
        /// </summary>
        public JobProductMapping()
        {
            _description = "";
            _code = "";
        }
        
        /// <summary>
        /// Restricts the JobDocumentSet choices on a mapping to sets of the same job. For mappings
        /// on jobs A and B, only document sets whose Job.ID is A or B qualify.
        /// </summary>
        private class JobDocumentSetLookup : LookupDefinitionGenerator<JobDocumentSet, JobProductMapping>
        {
            public override Filter<JobDocumentSet> DefineFilter(JobProductMapping[] items)
            {
                // Distinct collapses repeats, so ten mappings on one job yield a single ID for the
                // InList filter.
                var jobIds = items.Select(x => x.Job.ID).Distinct().ToArray();
                // With no items there are no IDs, so the filter returns None and no document set
                // is offered, rather than building an InList over an empty array.
                if (!jobIds.Any())
                    return new Filter<JobDocumentSet>().None();
                return FilterBuilder.InList(
                    Filter<JobDocumentSet>.Where(x => x.Job.ID), jobIds);
            }

            public override Columns<JobProductMapping> DefineFilterColumns()
            {
                // Lists the mapping columns the filter depends on. Job.ID is the one DefineFilter
                // reads, and the job number and name are listed with it.
                return Columns.None<JobProductMapping>().Add(x => x.ID)
                    .Add(x => x.Job.ID).Add(x => x.Job.JobNumber).Add(x => x.Job.Name);
            }
        }
        
        /// <summary>
        /// Cascade ties the mapping's lifetime to its job: deleting the job deletes this mapping.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade), NullEditor]
        public JobLink Job
        {
            get => GetValue(ref _job, nameof(Job));
            set
            {
                if (Equals(_job, value)) return;
                var oldValue = Job;
                SetValue(ref _job, nameof(Job), value);
                OnPropertyChanged(nameof(Job), oldValue, Job);
            }
        }

        
        [CodeEditor(Editable = Editable.Enabled, Visible = Visible.Hidden)]
        [EditorSequence(1)]
        public string Code
        {
            get => GetValue(ref _code, nameof(Code));
            set
            {
                if (string.Equals(_code, value, StringComparison.Ordinal)) return;
                var oldValue = Code;
                SetValue(ref _code, nameof(Code), value);
                OnPropertyChanged(nameof(Code), oldValue, Code);
            }
        }
        
        [MemoEditor(Visible = Visible.Hidden)]
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue(ref _description, nameof(Description));
            set
            {
                if (string.Equals(_description, value, StringComparison.Ordinal)) return;
                var oldValue = Description;
                SetValue(ref _description, nameof(Description), value);
                OnPropertyChanged(nameof(Description), oldValue, Description);
            }
        }

        /// <summary>
        /// SetNull means that deleting the product clears this link and keeps the mapping.
        /// </summary>
        [EntityRelationship(DeleteAction.SetNull), EditorSequence(3)]
        public ProductLink Product
        {
            get => GetValue(ref _product, nameof(Product));
            set
            {
                if (Equals(_product, value)) return;
                var oldValue = Product;
                SetValue(ref _product, nameof(Product), value);
                OnPropertyChanged(nameof(Product), oldValue, Product);
            }
        }
        
        /// <summary>
        /// Uses JobDocumentSetLookup, so the sets offered depend on the mapping's Job.ID.
        /// </summary>
        [EntityRelationship(DeleteAction.SetNull), EditorSequence(3)]
        [LookupDefinition(typeof(JobDocumentSetLookup))]
        public JobDocumentSetLink JobDocumentSet
        {
            // The backing field is named _documentSet, but GetValue, SetValue and the notification
            // all use the property name JobDocumentSet.
            get => GetValue(ref _documentSet, nameof(JobDocumentSet));
            set
            {
                if (Equals(_documentSet, value)) return;
                var oldValue = JobDocumentSet;
                SetValue(ref _documentSet, nameof(JobDocumentSet), value);
                OnPropertyChanged(nameof(JobDocumentSet), oldValue, JobDocumentSet);
            }
        }
    }
}
