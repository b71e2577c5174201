/*
 * Holds one stage of a job's schedule and keeps its dates, hours and head counts consistent as
 * they are edited. Each setter skips unchanged values, stores the new value and reports before and
 * after values through OnPropertyChanged. DoPropertyChanged reacts by property name and recomputes
 * the dependent values through the stage's Calendar. A private flag stops those recomputed
 * assignments from starting another round. The nested JobStageLookup limits Parent choices to
 * non-header stages of the same job. BookedHoursAggregate sums assignment durations into
 * BookedHours.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking("Gantt Charts")]
    public class JobStage : Entity, IRemotable, IPersistent, ISequenceable, ILicense<ProjectManagementLicense>, IOneToMany<Job>, IChildEntityLookup<Job, JobStage, JobStageJobLookup>
    {
        /// <summary>
        /// Set while DoPropertyChanged is applying derived values. If one of those assignments
        /// re-enters DoPropertyChanged, only the base call runs. So a WorkDays change that sets
        /// EndDate does not go on to reset WorkDays from that EndDate.
        /// </summary>
        private bool bChanging;

        private JobLink _Job;
        [EntityRelationship(DeleteAction.Cascade), EditorSequence(0)]
        public JobLink Job
        {
            get => GetValue(typeof(JobLink), ref _Job, "Job");
            set { if (Equals(_Job, value)) return; var before = Job; SetValue(typeof(JobLink), ref _Job, "Job", value); var after = Job; OnPropertyChanged("Job", before, after); }
        }

        private bool _IsHeader;
        [NullEditor]
        public bool IsHeader 
        { 
            get => GetValue(typeof(bool), ref _IsHeader, "IsHeader");
            set { if (_IsHeader == value) return; var before = IsHeader; SetValue(typeof(bool), ref _IsHeader, "IsHeader", value); var after = IsHeader; OnPropertyChanged("IsHeader", before, after); }
        }

        /// <summary>
        /// Hidden from the editor. When exactly one stage is being edited, JobStageLookup restricts
        /// the candidates to non-header stages belonging to the same job.
        /// </summary>
        private JobStageLink _Parent;
        [LookupDefinition(typeof(JobStageLookup))]
        [NullEditor]
        public JobStageLink Parent
        {
            get => GetValue(typeof(JobStageLink), ref _Parent, "Parent");
            set { if (Equals(_Parent, value)) return; var before = Parent; SetValue(typeof(JobStageLink), ref _Parent, "Parent", value); var after = Parent; OnPropertyChanged("Parent", before, after); }
        }

        private JobStageTypeLink _Type;
        [EditorSequence(1)]
        public JobStageTypeLink Type
        {
            get => GetValue(typeof(JobStageTypeLink), ref _Type, "Type");
            set { if (Equals(_Type, value)) return; var before = Type; SetValue(typeof(JobStageTypeLink), ref _Type, "Type", value); var after = Type; OnPropertyChanged("Type", before, after); }
        }

        private string _Name;
        [EditorSequence(2)]
        public string Name
        {
            get => GetValue(typeof(string), ref _Name, "Name");
            set { if (String.Equals(_Name, value, StringComparison.Ordinal)) return; var before = Name; SetValue(typeof(string), ref _Name, "Name", value); var after = Name; OnPropertyChanged("Name", before, after); }
        }

        /// <summary>
        /// Every date and worker calculation in DoPropertyChanged goes through this link, so it has
        /// to refer to a usable calendar before WorkDays, EndDate or any hours value is changed.
        /// </summary>
        private JobStageCalendarLink _Calendar;
        [EditorSequence(3)]
        [NullEditor]
        public JobStageCalendarLink Calendar
        {
            get => GetValue(typeof(JobStageCalendarLink), ref _Calendar, "Calendar");
            set { if (Equals(_Calendar, value)) return; var before = Calendar; SetValue(typeof(JobStageCalendarLink), ref _Calendar, "Calendar", value); var after = Calendar; OnPropertyChanged("Calendar", before, after); }
        }

        /// <summary>
        /// A StartDate change matches none of the names DoPropertyChanged handles, so EndDate,
        /// WorkDays and the head counts stay as they are until WorkDays, EndDate or an hours value
        /// changes next.
        /// </summary>
        private DateTime _StartDate;
        [DateEditor, EditorSequence(4)]
        public DateTime StartDate
        {
            get => GetValue(typeof(DateTime), ref _StartDate, "StartDate");
            set { if (DateTime.Equals(_StartDate, value)) return; var before = StartDate; SetValue(typeof(DateTime), ref _StartDate, "StartDate", value); var after = StartDate; OnPropertyChanged("StartDate", before, after); }
        }

        /// <summary>
        /// WorkDays and EndDate describe the same span from StartDate. Changing either one
        /// recomputes the other through the Calendar and refreshes all three head counts.
        /// </summary>
        private int _WorkDays;
        [IntegerEditor, EditorSequence(5)]
        public int WorkDays
        {
            get => GetValue(typeof(int), ref _WorkDays, "WorkDays");
            set { if (_WorkDays == value) return; var before = WorkDays; SetValue(typeof(int), ref _WorkDays, "WorkDays", value); var after = WorkDays; OnPropertyChanged("WorkDays", before, after); }
        }

        private DateTime _EndDate;
        [DateEditor, EditorSequence(6)]
        public DateTime EndDate
        {
            get => GetValue(typeof(DateTime), ref _EndDate, "EndDate");
            set { if (DateTime.Equals(_EndDate, value)) return; var before = EndDate; SetValue(typeof(DateTime), ref _EndDate, "EndDate", value); var after = EndDate; OnPropertyChanged("EndDate", before, after); }
        }

        /// <summary>
        /// Each of the three hours values feeds both its own head count and TotalHours. Changing
        /// one refreshes only its head count and the total.
        /// </summary>
        private double _SupervisionHours;
        [DoubleEditor, EditorSequence(7)]
        public double SupervisionHours
        {
            get => GetValue(typeof(double), ref _SupervisionHours, "SupervisionHours");
            set { if (_SupervisionHours == value) return; var before = SupervisionHours; SetValue(typeof(double), ref _SupervisionHours, "SupervisionHours", value); var after = SupervisionHours; OnPropertyChanged("SupervisionHours", before, after); }
        }

        private double _TradesHours;
        [DoubleEditor, EditorSequence(8)]
        public double TradesHours
        {
            get => GetValue(typeof(double), ref _TradesHours, "TradesHours");
            set { if (_TradesHours == value) return; var before = TradesHours; SetValue(typeof(double), ref _TradesHours, "TradesHours", value); var after = TradesHours; OnPropertyChanged("TradesHours", before, after); }
        }

        private double _ApprenticeHours;
        [DoubleEditor, EditorSequence(9)]
        public double ApprenticeHours
        {
            get => GetValue(typeof(double), ref _ApprenticeHours, "ApprenticeHours");
            set { if (_ApprenticeHours == value) return; var before = ApprenticeHours; SetValue(typeof(double), ref _ApprenticeHours, "ApprenticeHours", value); var after = ApprenticeHours; OnPropertyChanged("ApprenticeHours", before, after); }
        }

        /// <summary>
        /// Read-only in the editor and kept equal to SupervisionHours + TradesHours +
        /// ApprenticeHours; for example, 10 + 24 + 6 gives 40. It is refreshed only when one of
        /// those three changes, not when the dates change.
        /// </summary>
        private double _TotalHours;
        [DoubleEditor(Editable = Editable.Disabled), EditorSequence("Summary", 1)]
        public double TotalHours
        {
            get => GetValue(typeof(double), ref _TotalHours, "TotalHours");
            set { if (_TotalHours == value) return; var before = TotalHours; SetValue(typeof(double), ref _TotalHours, "TotalHours", value); var after = TotalHours; OnPropertyChanged("TotalHours", before, after); }
        }

        /// <summary>
        /// Supervisors, Tradespersons and Apprentices are read-only figures from
        /// Calendar.CalculateWorkers over StartDate to EndDate for the matching hours value. They
        /// are doubles, and this code does not round them.
        /// </summary>
        private double _Supervisors;

        [DoubleEditor(Editable = Editable.Disabled), EditorSequence("Summary", 2)]
        public double Supervisors
        {
            get => GetValue(typeof(double), ref _Supervisors, "Supervisors");
            set { if (_Supervisors == value) return; var before = Supervisors; SetValue(typeof(double), ref _Supervisors, "Supervisors", value); var after = Supervisors; OnPropertyChanged("Supervisors", before, after); }
        }

        private double _Tradespersons;

        [DoubleEditor(Editable = Editable.Disabled), EditorSequence("Summary", 3)]
        public double Tradespersons
        {
            get => GetValue(typeof(double), ref _Tradespersons, "Tradespersons");
            set { if (_Tradespersons == value) return; var before = Tradespersons; SetValue(typeof(double), ref _Tradespersons, "Tradespersons", value); var after = Tradespersons; OnPropertyChanged("Tradespersons", before, after); }
        }

        private double _Apprentices;

        [DoubleEditor(Editable = Editable.Disabled), EditorSequence("Summary", 4)]
        public double Apprentices
        {
            get => GetValue(typeof(double), ref _Apprentices, "Apprentices");
            set { if (_Apprentices == value) return; var before = Apprentices; SetValue(typeof(double), ref _Apprentices, "Apprentices", value); var after = Apprentices; OnPropertyChanged("Apprentices", before, after); }
        }

        private TimeSpan _BookedHours;
        /// <summary>
        /// Not set by this class's own logic; its value comes from the BookedHoursAggregate formula
        /// attached by the attribute.
        /// </summary>
        [ComplexFormula(typeof(BookedHoursAggregate))]
        public TimeSpan BookedHours
        {
            get => GetValue(typeof(TimeSpan), ref _BookedHours, "BookedHours");
            set { if (TimeSpan.Equals(_BookedHours, value)) return; var before = BookedHours; SetValue(typeof(TimeSpan), ref _BookedHours, "BookedHours", value); var after = BookedHours; OnPropertyChanged("BookedHours", before, after); }
        }

        /// <summary>
        /// Hidden from the editor; it provides the ordering value required by ISequenceable.
        /// </summary>
        private long _Sequence;
        [NullEditor]
        public long Sequence
        {
            get => GetValue(typeof(long), ref _Sequence, "Sequence"); 
            set { if (_Sequence == value) return; var before = Sequence; SetValue(typeof(long), ref _Sequence, "Sequence", value); var after = Sequence; OnPropertyChanged("Sequence", before, after); }
        }

        protected override void DoPropertyChanged(string name, object before, object after)
        {
            // The base handling runs first and on every change, including nested changes made
            // while the flag is set, so only the recalculation below is suppressed.
            base.DoPropertyChanged(name, before, after);

            if (bChanging)
                return;
            // Setting the flag before any derived assignment is what makes the nested calls return
            // early.
            bChanging = true;

            if (name.Equals("WorkDays"))
            {
                // The new day count comes from the after value. EndDate is assigned first because
                // the three worker calls read EndDate and need the recomputed date.
                EndDate = Calendar.CalculateEndDate(StartDate, (int)after);
                Tradespersons = Calendar.CalculateWorkers(StartDate, EndDate, TradesHours);
                Supervisors = Calendar.CalculateWorkers(StartDate, EndDate, SupervisionHours);
                Apprentices = Calendar.CalculateWorkers(StartDate, EndDate, ApprenticeHours);
            }
            else if (name.Equals("EndDate"))
            {
                // The after value is the new end date. WorkDays assigned here does not feed back
                // into EndDate because the flag is set.
                WorkDays = Calendar.CalculateWorkDays(StartDate, (DateTime)after);
                Tradespersons = Calendar.CalculateWorkers(StartDate, (DateTime)after, TradesHours);
                Supervisors = Calendar.CalculateWorkers(StartDate, (DateTime)after, SupervisionHours);
                Apprentices = Calendar.CalculateWorkers(StartDate, (DateTime)after, ApprenticeHours);
            }
            else if (name.Equals("TradesHours"))
            {
                // Only the trades head count and the total change here; the dates and the other
                // two head counts are left alone.
                Tradespersons = Calendar.CalculateWorkers(StartDate, EndDate, (double)after);
                TotalHours = SupervisionHours + (double)after + ApprenticeHours;
            }
            else if (name.Equals("SupervisionHours"))
            {
                Supervisors = Calendar.CalculateWorkers(StartDate, EndDate, (double)after);
                TotalHours = (double)after + TradesHours + ApprenticeHours;
            }
            else if (name.Equals("ApprenticeHours"))
            {
                Apprentices = Calendar.CalculateWorkers(StartDate, EndDate, (double)after);
                TotalHours = SupervisionHours + TradesHours + (double)after;
            }

            // Cleared at the end so the next outside change is recalculated. Names not matched
            // above reach this line with no other work done.
            bChanging = false;
        }


        /// <summary>
        /// Supplies the filter behind the Parent lookup, based on the stage or stages being edited.
        /// </summary>
        private class JobStageLookup : LookupDefinitionGenerator<JobStage, JobStage>
        {
            public override Filter<JobStage> DefineFilter(JobStage[] items)
            {
                // A single edited stage gives one job to scope to, so candidates are that job's
                // non-header stages. With zero or several stages, the alternative ID filter is
                // returned instead.
                if (items.Length == 1)
                    return Filter<JobStage>.Where(x => x.Job.ID).IsEqualTo(items.First().Job.ID).And(x => x.IsHeader).IsEqualTo(false);
                else
                    return Filter<JobStage>.Where(x => x.ID).IsEqualTo(Guid.Empty);
            }

            /// <summary>
            /// Lists Job.ID because it is the only column of the edited stages that DefineFilter
            /// reads.
            /// </summary>
            public override Columns<JobStage> DefineFilterColumns() => Columns.None<JobStage>().Add(x => x.Job.ID);
        }

        private class BookedHoursAggregate : ComplexFormulaGenerator<JobStage, TimeSpan>
        {
            public override IComplexFormulaNode<JobStage, TimeSpan> GetFormula()
            {
                // Sums Booked.Duration over Assignment records whose JobStage.ID equals this
                // stage's ID; for example, bookings of 2h and 3h30m give 5h30m.
                return Aggregate<Assignment>(AggregateCalculation.Sum,
                    x => x.Property(y => y.Booked.Duration)
                ).WithLink(x => x.JobStage.ID, x => x.ID);
            }
        }
    }
}
