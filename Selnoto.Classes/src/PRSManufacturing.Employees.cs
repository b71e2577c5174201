/*
 * Defines the employee–qualification entities: a per-employee qualification record with dates,
 * photos and verification time, documents attached to that record, a link type that carries
 * summary fields, templates that group qualifications, and a generated entity listing the
 * qualifications each employee needs. Every property reads and writes its private backing field
 * through GetValue and SetValue. When a change to Qualified reaches DoPropertyChanged, Expiry is
 * recomputed from the linked Qualification's Renewal and Period, so that link should be filled in
 * before Qualified is set. The cross generator pairs EmployeeRole rows with RoleQualification rows
 * through the role ID they share.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Clients;
using System.Text.Json;
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Qualification))]
    public class EmployeeQualification: Entity, IRemotable, IPersistent, IManyToMany<Employee, Qualification>, ILicense<HumanResourcesLicense>, IExportable, IImportable
    {
        /// <summary>
        /// Cascade delete means removing the linked employee also removes this qualification
        /// record.
        /// </summary>
        [EditorSequence(0)]
        [EntityRelationship(DeleteAction.Cascade)]
        public EmployeeLink Employee
        {
            get => GetValue(ref _employee);
            set => SetValue(ref _employee, value);
        }

        private EmployeeLink _employee;

        /// <summary>
        /// DoPropertyChanged reads Renewal and Period from this link, so it must already be set
        /// when Qualified changes.
        /// </summary>
        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.Cascade)]
        [RequiredColumn]
        public QualificationLink Qualification
        {
            get => GetValue(ref _qualification);
            set => SetValue(ref _qualification, value);
        }

        private QualificationLink _qualification;

        [EditorSequence(2)]
        public string QualificationNumber
        {
            get => GetValue(ref _qualificationNumber);
            set => SetValue(ref _qualificationNumber, value);
        }

        private string _qualificationNumber;

        /// <summary>
        /// Assigning this date overwrites Expiry through DoPropertyChanged.
        /// </summary>
        [DateEditor]
        [EditorSequence(3)]
        public DateTime Qualified
        {
            get => GetValue(ref _qualified);
            set => SetValue(ref _qualified, value);
        }

        private DateTime _qualified;

        /// <summary>
        /// DateTime.MaxValue here means the qualification never expires; CalculateExpiry also
        /// treats MaxValue and MinValue as "no usable expiry".
        /// </summary>
        [DateEditor]
        [EditorSequence(4)]
        public DateTime Expiry
        {
            get => GetValue(ref _expiry);
            set => SetValue(ref _expiry, value);
        }

        private DateTime _expiry;

        [EditorSequence(5)]
        public ImageDocumentLink? FrontPhoto
        {
            get => GetValue(ref _frontPhoto);
            set => SetValue(ref _frontPhoto, value);
        }
        private ImageDocumentLink? _frontPhoto;
        
        [EditorSequence(6)]
        public ImageDocumentLink? BackPhoto
        {
            get => GetValue(ref _backPhoto);
            set => SetValue(ref _backPhoto, value);
        }
        private ImageDocumentLink? _backPhoto;

        [TimestampEditor]
        [EditorSequence(7)]
        public DateTime Verified
        {
            get => GetValue(ref _verified);
            set => SetValue(ref _verified, value);
        }
        private DateTime _verified;

        /// <summary>
        /// The base runs first so its handling finishes before Expiry is derived. Assigning Expiry
        /// inside this method re-enters it with name "Expiry", which does not match, so there is no
        /// loop.
        /// </summary>
        protected override void DoPropertyChanged(string name, object? before, object? after)
        {
            base.DoPropertyChanged(name, before, after);

            if (name.Equals(nameof(Qualified)))
            {
                // The current Expiry is passed in so CalculateExpiry can keep it when the renewal
                // kind has no rule of its own.
                Expiry = CalculateExpiry((DateTime)after, Qualification.Renewal, Qualification.Period,
                    Expiry);
            }
        }

        /// <summary>
        /// Each recognised renewal kind adds Period units to the start date; for example, Weeks
        /// with period 2 adds 14 days. AddMonths clamps the day to the last valid day of the target
        /// month.
        /// </summary>
        public DateTime CalculateExpiry(DateTime start, QualificationRenewal renewal, int period, DateTime expiry)
        {
            if (renewal == QualificationRenewal.Permanent)
            {
                return DateTime.MaxValue;
            }

            if (renewal == QualificationRenewal.Days)
            {
                return start.AddDays(period);
            }

            if (renewal == QualificationRenewal.Weeks)
            {
                return start.AddDays(period * 7);
            }

            if (renewal == QualificationRenewal.Months)
            {
                return start.AddMonths(period);
            }

            if (renewal == QualificationRenewal.Years)
            {
                return start.AddYears(period);
            }
            
            // For any other renewal value, an existing expiry is kept unless it is MaxValue (left
            // over from a Permanent qualification) or MinValue (the unset default).
            if (!expiry.Equals(DateTime.MaxValue) && !expiry.Equals(DateTime.MinValue))
            {
                return expiry;
            }

            // In that case the expiry falls back to today's local date at midnight.
            return DateTime.Today;
        }
    }

    /// <summary>
    /// Holds documents attached to one employee qualification. Deleting needs the same permission
    /// as editing, because CanDelete names CanEdit.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<EmployeeQualification>), CanEdit = typeof(CanEdit<EmployeeQualification>), CanDelete = typeof(CanEdit<EmployeeQualification>))]
    [UserTracking(typeof(Qualification))]
    public class EmployeeQualificationDocument : EntityDocument<EmployeeQualificationLink>, IManyToMany<EmployeeQualification, ObmeLor.Core.Document>, ILicense<HumanResourcesLicense>
    {

    }

    /// <summary>
    /// Besides the ID, the link carries the employee, the qualification and the expiry date, so
    /// those can be shown without loading the full record. Expiry is displayed with a disabled date
    /// editor.
    /// </summary>
    public class EmployeeQualificationLink : EntityLink<EmployeeQualification>
    {
        [NullEditor]
        public override Guid ID
        {
            get => GetValue(ref _id);
            set => SetValue(ref _id, value);
        }

        private Guid _id;

        [NullEditor]
        public EmployeeLink Employee
        {
            get => GetValue(ref _employee);
            set => SetValue(ref _employee, value);
        }

        private EmployeeLink _employee;

        [NullEditor]
        public QualificationLink Qualification
        {
            get => GetValue(ref _qualification);
            set => SetValue(ref _qualification, value);
        }

        private QualificationLink _qualification;

        [DateEditor(Editable = Editable.Disabled)]
        public DateTime Expiry
        {
            get => GetValue(ref _expiry);
            set => SetValue(ref _expiry, value);
        }

        private DateTime _expiry;
    }

    /// <summary>
    /// A template is identified only by Code. Its qualifications are the
    /// EmployeeQualificationTemplateItem rows whose Template points to it.
    /// </summary>
    public class EmployeeQualificationTemplate : Entity, IRemotable, IPersistent, ILicense<HumanResourcesLicense>
    {
        public string Code
        {
            get => GetValue(ref _code);
            set => SetValue(ref _code, value);
        }
        private string _code;
    }

    /// <summary>
    /// Each item adds one qualification to a template. Viewing and changing items uses the
    /// EmployeeQualification permissions.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<EmployeeQualification>), CanEdit = typeof(CanEdit<EmployeeQualification>), CanDelete = typeof(CanEdit<EmployeeQualification>))]
    public class EmployeeQualificationTemplateItem : Entity, IRemotable, IPersistent, ILicense<HumanResourcesLicense>
    {
        public EmployeeQualificationTemplateLink Template
        {
            get => GetValue(ref _template);
            set => SetValue(ref _template, value);
        }
        private EmployeeQualificationTemplateLink _template;
        
        public QualificationLink Qualification
        {
            get => GetValue(ref _qualification);
            set => SetValue(ref _qualification, value);
        }
        private QualificationLink _qualification;
    }
    
    public class EmployeeQualificationTemplateLink : EntityLink<EmployeeQualificationTemplate>
    {
        public override Guid ID
        {
            get => GetValue(ref _id);
            set => SetValue(ref _id, value);
        }

        private Guid _id;
    }

    /// <summary>
    /// LeftLink and RightLink both select Role.ID, the value that ties an employee's role to a
    /// qualification that role requires. LeftProperty and RightProperty supply the Employee.ID and
    /// Qualification.ID written through LeftMapping and RightMapping. For example, an employee
    /// holding two roles that both need the same qualification yields a single row, because
    /// Distinct is true.
    /// </summary>
    public class EmployeeRequiredQualificationCrossGenerator : AutoEntityCrossGenerator<IEmployeeRequiredQualification, EmployeeRole, RoleQualification>
    {
        public override Expression<Func<EmployeeRole, Guid>> LeftProperty => x => x.Employee.ID;
        public override Expression<Func<IEmployeeRequiredQualification, Guid>> LeftMapping => x => x.Employee.ID; 
        public override Expression<Func<EmployeeRole, Guid>> LeftLink => x => x.Role.ID;

        public override Expression<Func<RoleQualification, Guid>> RightProperty => x => x.Qualification.ID;
        public override Expression<Func<IEmployeeRequiredQualification, Guid>> RightMapping => x => x.Qualification.ID;
        public override Expression<Func<RoleQualification, Guid>> RightLink => x => x.Role.ID;

        public override bool Distinct => true;

        /// <summary>
        /// The employee and qualification IDs together identify a generated row.
        /// </summary>
        public override Column<IEmployeeRequiredQualification>[] IDColumns => new[]
        {
            new Column<IEmployeeRequiredQualification>(x => x.Employee.ID), 
            new Column<IEmployeeRequiredQualification>(x => x.Qualification.ID)
        };
    }

    /// <summary>
    /// Rows come from EmployeeRequiredQualificationCrossGenerator. Unlike the other classes here,
    /// this one falls under CoreLicense rather than HumanResourcesLicense.
    /// </summary>
    [UserTracking(typeof(Employee))]
    [AutoEntity(typeof(EmployeeRequiredQualificationCrossGenerator))]
    [EntitySecurity(CanView = typeof(CanView<Qualification>), CanEdit = typeof(CanEdit<Qualification>), CanDelete = typeof(CanEdit<Qualification>))]
    public class EmployeeRequiredQualification : Entity, IRemotable, IPersistent, IEmployeeRequiredQualification, ILicense<CoreLicense>
    {
        public EmployeeLink Employee
        {
            get => GetValue(ref _employee);
            set => SetValue(ref _employee, value);
        }

        private EmployeeLink _employee;

        public QualificationLink Qualification
        {
            get => GetValue(ref _qualification);
            set => SetValue(ref _qualification, value);
        }

        private QualificationLink _qualification;
    }
}
