/*
 * Counts, for each job qualification, the employee qualifications that currently satisfy it, and
 * stores the result on JobQualification.Count. JobQualificationCount groups
 * JobEmployeeQualification rows by the ID of their Required link, keeps only the rows that pass a
 * date filter checked against today, and counts their IDs. JobQualification pairs a Job with a
 * Qualification and a Required flag. JobQualificationLink is the reference form that other
 * entities hold, as JobEmployeeQualification.Required does.
 */
using ObmeLor.Core;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Qualification))]
    public class JobQualificationCount : CoreAggregate<JobQualification, JobEmployeeQualification, Guid>
    {
        public override Expression<Func<JobEmployeeQualification, Guid>> Aggregate => x => x.ID;

        /// <summary>
        /// Each JobEmployeeQualification row counts toward at most one JobQualification, the one
        /// whose ID equals the row's Required.ID.
        /// </summary>
        public override Dictionary<Expression<Func<JobEmployeeQualification, object>>, Expression<Func<JobQualification, object>>> Links => new()
        {
            { JobEmployeeQualification => JobEmployeeQualification.Required.ID, JobQualification => JobQualification.ID }
        };

        public override AggregateCalculation Calculation => AggregateCalculation.Count;

        /// <summary>
        /// A row is kept only if three tests pass: the available qualification's Expiry is today or
        /// later; the employee's StartDate equals DateTime.MinValue or is on or before today; and
        /// FinishDate equals DateTime.MinValue or is on or after today. A MinValue start or finish
        /// date therefore never excludes a row, but a MinValue Expiry fails the first test.
        /// Example: a row with StartDate MinValue, FinishDate tomorrow and Expiry today passes,
        /// while the same row with Expiry yesterday is dropped.
        /// </summary>
        public override Filter<JobEmployeeQualification> Filter =>
            FilterBuilder.IsGreaterThanOrEqualTo(Filter<JobEmployeeQualification>.Where(x => x.Available.Expiry), DateTime.Today)
                         .And(FilterBuilder.IsLessThanOrEqualTo<JobEmployeeQualification>(Filter<JobEmployeeQualification>.Where(x => x.Available.Employee.StartDate).IsEqualTo((DateTime?)DateTime.MinValue).Or(x => x.Available.Employee.StartDate), DateTime.Today))
                         .And(FilterBuilder.IsGreaterThanOrEqualTo<JobEmployeeQualification>(Filter<JobEmployeeQualification>.Where(x => x.Available.Employee.FinishDate).IsEqualTo((DateTime?)DateTime.MinValue).Or(x => x.Available.Employee.FinishDate), DateTime.Today));
    }

    /// <summary>
    /// Pairs a Job with a Qualification as a many-to-many row. It is licensed under project
    /// management, while the other qualification types here use the human resources license.
    /// </summary>
    [UserTracking(typeof(Qualification))]
    public class JobQualification : Entity, IRemotable, IPersistent, IManyToMany<Job, Qualification>, ILicense<ProjectManagementLicense>
    {
        [EntityRelationship(DeleteAction.DoNothing)]
        public JobLink? Job
        {
            get => GetValue<JobLink?>(nameof(Job));
            set
            {
                if (Equals(Job, value))
                    return;
                var oldValue = Job;
                SetValue(nameof(Job), value);
                OnPropertyChanged(nameof(Job), oldValue, Job);
            }
        }

        [EntityRelationship(DeleteAction.DoNothing)]
        public QualificationLink? Qualification
        {
            get => GetValue<QualificationLink?>(nameof(Qualification));
            set
            {
                if (Equals(Qualification, value))
                    return;
                var oldValue = Qualification;
                SetValue(nameof(Qualification), value);
                OnPropertyChanged(nameof(Qualification), oldValue, Qualification);
            }
        }

        /// <summary>
        /// This bool is separate from JobEmployeeQualification.Required, which is a link to a
        /// JobQualification rather than a flag. The count filter does not read this flag.
        /// </summary>
        [CheckBoxEditor]
        public bool Required
        {
            get => GetValue<bool>(nameof(Required));
            set
            {
                if (Required == value)
                    return;
                var oldValue = Required;
                SetValue(nameof(Required), value);
                OnPropertyChanged(nameof(Required), oldValue, Required);
            }
        }

        /// <summary>
        /// Stored result of JobQualificationCount. It is hidden and can never be edited, so it is
        /// only set from the aggregate. The value depends on today's date, so it can change
        /// without any row changing.
        /// </summary>
        [Aggregate(typeof(JobQualificationCount))]
        [IntegerEditor(Visible = Visible.None, Editable = Editable.Never)]
        public int Count
        {
            get => GetValue<int>(nameof(Count));
            set
            {
                if (Count == value)
                    return;
                var oldValue = Count;
                SetValue(nameof(Count), value);
                OnPropertyChanged(nameof(Count), oldValue, Count);
            }
        }
    }

    /// <summary>
    /// A reference to a JobQualification that holds its ID plus Job and Qualification links of its
    /// own, all three marked NullEditor. JobQualificationCount joins on this link's ID.
    /// </summary>
    public class JobQualificationLink : EntityLink<JobQualification>
    {
        [NullEditor]
        public override Guid ID
        {
            get => GetValue<Guid>(nameof(ID));
            set
            {
                if (ID == value)
                    return;
                var oldValue = ID;
                SetValue(nameof(ID), value);
                OnPropertyChanged(nameof(ID), oldValue, ID);
            }
        }

        [NullEditor]
        public JobLink? Job
        {
            get => GetValue<JobLink?>(nameof(Job));
            set
            {
                if (Equals(Job, value))
                    return;
                var oldValue = Job;
                SetValue(nameof(Job), value);
                OnPropertyChanged(nameof(Job), oldValue, Job);
            }
        }

        [NullEditor]
        public QualificationLink? Qualification
        {
            get => GetValue<QualificationLink?>(nameof(Qualification));
            set
            {
                if (Equals(Qualification, value))
                    return;
                var oldValue = Qualification;
                SetValue(nameof(Qualification), value);
                OnPropertyChanged(nameof(Qualification), oldValue, Qualification);
            }
        }
    }
}
