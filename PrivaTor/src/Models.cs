/*
 * Wraps rows of activities, assignments, employees, equipment assignments and jobs into view
 * models for the calendar. Each model names its columns in GetColumns, and its constructor reads
 * those same column paths from the row through Get, so the two lists are kept in step. Assignment
 * and equipment models also compute an effective start and finish that fall back from actual to
 * booked times. Employee models take their roster array from the caller rather than from the row.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using System;
using System.Threading.Tasks;

namespace PrivaTor
{
    public class ActivityModel : Model<ActivityModel, Activity>
    {
        public string Name { get; }
        public string Color { get; }

        public ActivityModel(CoreRow row) : base(row)
        {
            // Joins two columns with ": ", so Code "A1" and Description "Dig" give "A1: Dig"; the
            // separator remains even when either part is empty.
            Name = Get<string>(c => c.Code) + ": " + Get<string>(c => c.Description);
            Color = Get<string>(c => c.Color);
        }
        public override Columns<Activity> GetColumns()
        {
            // Starts from an empty column set and adds ID plus exactly the paths the constructor
            // reads.
            return ObmeLor.Core.Columns.None<Activity>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description)
                .Add(x => x.Color);
        }
    }

    public class AssignmentModel : Model<AssignmentModel, Assignment>
    {
        // Scheduling information
        public Guid EmployeeID { get; }

        public int Number { get; set; }
        public string Subject { get; set; }
        public string Notes { get; set; }

        public DateTime Completed { get; set; }

        public DateTime Date { get; }

        public TimeSpan BookedStart { get; set; }
        public TimeSpan BookedFinish { get; set; }
        public TimeSpan BookedDuration { get; }

        public TimeSpan ActualStart { get; set; }
        public TimeSpan ActualDuration { get; set; }
        public TimeSpan ActualFinish { get; set; }

        /// <summary>
        /// A zero TimeSpan counts as not recorded, so the booked value is used instead; an actual
        /// value of exactly 00:00 is treated the same as a missing one.
        /// </summary>
        public static TimeSpan EffectiveTime(TimeSpan actual, TimeSpan booked) => actual.Ticks == 0L ? booked : actual;

        public TimeSpan EffectiveStart() => EffectiveTime(ActualStart, BookedStart);
        /// <summary>
        /// The fallback is effective start plus BookedDuration, not BookedFinish: with ActualStart
        /// 10:00, BookedStart 09:00, BookedDuration 2h and ActualFinish zero, the result is 12:00.
        /// ActualDuration plays no part here.
        /// </summary>
        public TimeSpan EffectiveFinish() => EffectiveTime(ActualFinish, EffectiveTime(ActualStart, BookedStart).Add(BookedDuration));

        // Job Information

        public Guid JobID { get; }
        public string JobNumber { get; }
        public string JobName { get; }

        // Activity information

        public Guid ActivityID { get; set; }
        public string ActivityCode { get; }
        public string ActivityDescription { get; }
        public string Color { get; }

        // ITP Information
        public Guid ItpID { get; set; }
        public string ItpCode { get; set; }
        public string ItpDescription { get; set; }

        // Delivery Information
        public Guid DeliveryID { get; set; }
        public string DeliveryNotes { get; set; }

        // Task Information
        public Guid TaskID { get; set; }
        public int TaskNumber { get; set; }

        // Meeting Information
        public Guid MeetingID { get; set; }
        public int MeetingNumber { get; set; }

        public string JobColour { get; set; }

        public AssignmentModel(CoreRow row) : base(row)
        {
            // Each path read here has a matching Add in GetColumns; a new property needs both a
            // Get here and an Add there.
            EmployeeID = Get<Guid>(x => x.Employee.ID);
            Number = Get<int>(x => x.Number);
            Subject = Get<string>(x => x.Title);
            Notes = Get<string>(x => x.Description);
            Completed = Get<DateTime>(x => x.Completed);
            Date = Get<DateTime>(x => x.Date);
            BookedDuration = Get<TimeSpan>(x => x.Booked.Duration);
            BookedStart = Get<TimeSpan>(x => x.Booked.Start);
            BookedFinish = Get<TimeSpan>(x => x.Booked.Finish);
            ActualStart = Get<TimeSpan>(x => x.Actual.Start);
            ActualDuration = Get<TimeSpan>(x => x.Actual.Duration);
            ActualFinish = Get<TimeSpan>(x => x.Actual.Finish);

            JobID = Get<Guid>(x => x.Job.ID);
            JobNumber = Get<string>(x => x.Job.JobNumber);
            JobName = Get<string>(x => x.Job.Name);
            // JobColour comes from the job, while Color below comes from the activity, so an
            // assignment carries two separate colours.
            JobColour = Get<string>(x => x.Job.Color);

            ActivityID = Get<Guid>(x => x.Activity.ID);
            ActivityCode = Get<string>(x => x.Activity.Code);
            ActivityDescription = Get<string>(x => x.Activity.Description);
            Color = Get<string>(x => x.Activity.Color);

            ItpID = Get<Guid>(x => x.ITP.ID);
            ItpCode = Get<string>(x => x.ITP.Code);
            ItpDescription = Get<string>(x => x.ITP.Description);

            DeliveryID = Get<Guid>(x => x.Delivery.ID);
            DeliveryNotes = Get<string>(x => x.Delivery.Notes);

            TaskID = Get<Guid>(x => x.Task.ID);
            TaskNumber = Get<int>(x => x.Task.Number);

            // The meeting ID and number are read through Meeting.Link rather than from Meeting
            // itself.
            MeetingID = Get<Guid>(x => x.Meeting.Link.ID);
            MeetingNumber = Get<int>(x => x.Meeting.Link.Number);

        }

        /// <summary>
        /// Lists ID plus every path the constructor reads, in the same groups as the properties.
        /// </summary>
        public override Columns<Assignment> GetColumns()
        {
            return ObmeLor.Core.Columns.None<Assignment>()
                .Add(x => x.ID)
                .Add(x => x.Employee.ID)
                .Add(x => x.Number)
                .Add(x => x.Title)
                .Add(x => x.Description)
                .Add(x => x.Completed)
                .Add(x => x.Date)
                .Add(x => x.Booked.Start)
                .Add(x => x.Booked.Duration)
                .Add(x => x.Booked.Finish)
                .Add(x => x.Actual.Start)
                .Add(x => x.Actual.Duration)
                .Add(x => x.Actual.Finish)
                .Add(x => x.Job.ID)
                .Add(x => x.Job.JobNumber)
                .Add(x => x.Job.Name)
                .Add(x => x.Job.Color)
                .Add(x => x.Activity.ID)
                .Add(x => x.Activity.Code)
                .Add(x => x.Activity.Description)
                .Add(x => x.Activity.Color)
                .Add(x => x.ITP.ID)
                .Add(x => x.ITP.Code)
                .Add(x => x.ITP.Description)
                .Add(x => x.Delivery.ID)
                .Add(x => x.Delivery.Notes)
                .Add(x => x.Task.ID)
                .Add(x => x.Task.Number)
                .Add(x => x.Meeting.Link.ID)
                .Add(x => x.Meeting.Link.Number);
        }
    }

    public class EmployeeResourceModel : Model<EmployeeResourceModel, Employee>
    {
        public string Name { get; }
        /// <summary>
        /// Roster is the array passed to the constructor, stored as given; only the other
        /// properties come from the row.
        /// </summary>
        public EmployeeRosterItem[] Roster { get; }
        public DateTime RosterStart { get; }

        public string GroupCode { get; }
        public long GroupSequence { get; }

        public EmployeeResourceModel(CoreRow row, EmployeeRosterItem[] roster) : base(row)
        {
            Name = Get<string>(c => c.Name);
            Roster = roster;
            RosterStart = Get<DateTime>(c => c.RosterStart);
            GroupCode = Get<string>(c => c.Group.Code);
            GroupSequence = Get<long>(c => c.Group.Sequence);
        }

        /// <summary>
        /// Columns is an expression-bodied static property, so each access builds a new column set;
        /// it can be used without an instance, and GetColumns returns the same list.
        /// </summary>
        public override Columns<Employee> GetColumns() => Columns;
        public static Columns<Employee> Columns => ObmeLor.Core.Columns.None<Employee>()
                .Add(c => c.ID)
                .Add(c => c.Name)
                .Add(c => c.RosterStart)
                .Add(c => c.Group.Code)
                .Add(c => c.Group.Sequence);
    }

    /// <summary>
    /// Mirrors AssignmentModel's time fields for equipment, keyed by EquipmentID, without activity,
    /// ITP, delivery, task or meeting data.
    /// </summary>
    public class EquipmentAssignmentModel : Model<EquipmentAssignmentModel, EquipmentAssignment>
    {
        public Guid EquipmentID { get; }
        public int Number { get; set; }
        public string Description { get; set; }
        public DateTime Completed { get; set; }
        public DateTime Date { get; }
        public TimeSpan BookedStart { get; set; }
        public TimeSpan BookedFinish { get; set; }
        public TimeSpan BookedDuration { get; }
        public TimeSpan ActualStart { get; set; }
        public TimeSpan ActualFinish { get; set; }
        public TimeSpan ActualDuration { get; }

        /// <summary>
        /// Same rule as AssignmentModel: with all actual times zero, the effective start is
        /// BookedStart and the effective finish is BookedStart plus BookedDuration, e.g. 08:00 plus
        /// 3h gives 11:00.
        /// </summary>
        public static TimeSpan EffectiveTime(TimeSpan actual, TimeSpan booked) => actual.Ticks == 0L ? booked : actual;

        public TimeSpan EffectiveStart() => EffectiveTime(ActualStart, BookedStart);
        public TimeSpan EffectiveFinish() => EffectiveTime(ActualFinish, EffectiveTime(ActualStart, BookedStart).Add(BookedDuration));

        public Guid JobID { get; }
        public string JobNumber { get; }
        public string JobName { get; }

        public EquipmentAssignmentModel(CoreRow row) : base(row)
        {
            EquipmentID = Get<Guid>(x => x.Equipment.ID);
            Number = Get<int>(x => x.Number);
            Description = Get<string>(x => x.Description);
            Completed = Get<DateTime>(x => x.Completed);
            Date = Get<DateTime>(x => x.Date);
            BookedDuration = Get<TimeSpan>(x => x.Booked.Duration);
            BookedStart = Get<TimeSpan>(x => x.Booked.Start);
            BookedFinish = Get<TimeSpan>(x => x.Booked.Finish);
            ActualDuration = Get<TimeSpan>(x => x.Actual.Duration);
            ActualStart = Get<TimeSpan>(x => x.Actual.Start);
            ActualFinish = Get<TimeSpan>(x => x.Actual.Finish);

            JobID = Get<Guid>(x => x.Job.ID);
            JobNumber = Get<string>(x => x.Job.JobNumber);
            JobName = Get<string>(x => x.Job.Name);
        }

        /// <summary>
        /// Kept in step with the constructor's Get calls, plus ID.
        /// </summary>
        public override Columns<EquipmentAssignment> GetColumns()
        {
            return ObmeLor.Core.Columns.None<EquipmentAssignment>()
                .Add(x => x.ID)
                .Add(x => x.Equipment.ID)
                .Add(x => x.Number)
                .Add(x => x.Description)
                .Add(x => x.Completed)
                .Add(x => x.Date)
                .Add(x => x.Booked.Start)
                .Add(x => x.Booked.Duration)
                .Add(x => x.Booked.Finish)
                .Add(x => x.Actual.Start)
                .Add(x => x.Actual.Duration)
                .Add(x => x.Actual.Finish)
                .Add(x => x.Job.ID)
                .Add(x => x.Job.JobNumber)
                .Add(x => x.Job.Name);
        }
    }

    public class JobModel : Model<JobModel, Job>
    {
        public string Number { get; }
        public string Name { get; }
        public string Color { get; }
        public Guid DefaultScopeID { get; set; }
        public JobModel(CoreRow row) : base(row)
        {
            Number = Get<string>(c => c.JobNumber);
            // Name carries the job number as a prefix, so number "J100" and name "Fitout" give
            // "J100: Fitout", while Number keeps the bare number.
            Name = Number + ": " + Get<string>(c => c.Name);
            Color = Get<string>(c => c.Color);
            // Unlike the other job fields, DefaultScopeID has a setter, so it can be changed after
            // the model is loaded.
            DefaultScopeID = Get<Guid>(c => c.DefaultScope.ID);
        }

        public override Columns<Job> GetColumns()
        {
            return ObmeLor.Core.Columns.None<Job>()
                .Add(x => x.ID)
                .Add(x => x.JobNumber)
                .Add(x => x.Name)
                .Add(x => x.Color)
                .Add(x => x.DefaultScope.ID);
        }
    }
}
