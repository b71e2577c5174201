/*
 * Defines the leave request entity: its employee, leave type, date and time range, approval set,
 * status and notes. It also defines two aggregates that count the LeaveRequestForm records linked
 * to a request. Both aggregates join forms to requests on form.Parent.ID = leave.ID, and the
 * OpenForms and FormCount properties show their results. The static constructor links
 * ApprovalSet's ID, Code and Description to the employee's LeaveRequestApprovalSet. LoadFrom fills
 * a request from a StandardLeave.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Counts the IDs of forms per request, but only those that pass Filter, and feeds the
    /// OpenForms property.
    /// </summary>
    public class LeaveRequestOpenFormCount : CoreAggregate<LeaveRequest, LeaveRequestForm, Guid>
    {
        public override Expression<Func<LeaveRequestForm, Guid>> Aggregate => x => x.ID;
        public override AggregateCalculation Calculation => AggregateCalculation.Count;

        /// <summary>
        /// A form is counted only while FormCompleted still equals DateTime.MinValue, the default
        /// for a DateTime that was never set.
        /// </summary>
        public override Filter<LeaveRequestForm> Filter => Filter<LeaveRequestForm>.Where(x => x.FormCompleted).IsEqualTo(DateTime.MinValue);
        /// <summary>
        /// Matches each form to its request by form.Parent.ID = leave.ID.
        /// LeaveRequestTotalFormCount uses the same link, so both counts cover the same forms.
        /// </summary>
        public override Dictionary<Expression<Func<LeaveRequestForm, object>>, Expression<Func<LeaveRequest, object>>> Links => new Dictionary<Expression<Func<LeaveRequestForm, object>>, Expression<Func<LeaveRequest, object>>>
        {
            { form => form.Parent.ID, leave => leave.ID }
        };
    }

    /// <summary>
    /// Same count and link with no filter, so every linked form is counted. For example, with 3
    /// forms of which 1 has no FormCompleted, FormCount is 3 and OpenForms is 1.
    /// </summary>
    public class LeaveRequestTotalFormCount : CoreAggregate<LeaveRequest, LeaveRequestForm, Guid>
    {
        public override Expression<Func<LeaveRequestForm, Guid>> Aggregate => x => x.ID;
        public override AggregateCalculation Calculation => AggregateCalculation.Count;

        public override Dictionary<Expression<Func<LeaveRequestForm, object>>, Expression<Func<LeaveRequest, object>>> Links => new Dictionary<Expression<Func<LeaveRequestForm, object>>, Expression<Func<LeaveRequest, object>>>
        {
            { form => form.Parent.ID, leave => leave.ID }
        };
    }

    [UserTracking("Holiday Calendar")]
    [Caption("Leave Requests")]
    public class LeaveRequest : Entity, IRemotable, IPersistent, ILicense<LeaveManagementLicense>, IDataEntryInstance
    {
        private EmployeeLink _Employee;
        [RequiredColumn, EditorSequence(1)]
        public EmployeeLink Employee { get => GetValue(ref _Employee); set => SetValue(ref _Employee, value); }

        /// <summary>
        /// Kept as an alias: reads return Employee and the setter throws the value away, so
        /// assigning to it changes nothing.
        /// </summary>
        [Obsolete("Replaced by Employee"), ObsoleteProperty(nameof(Selnoto.Classes.LeaveRequest.Employee))]
        public EmployeeLink EmployeeLink { get => Employee; set { } }


        LeaveRequestActivityLink _LeaveType;
        [EditorSequence(2)]
        public LeaveRequestActivityLink LeaveType { get => GetValue(ref _LeaveType); set => SetValue(ref _LeaveType, value); }

        DateTime _From;
        [DateEditor, RequiredColumn, EditorSequence(3)]
        public DateTime From { get => GetValue(ref _From); set => SetValue(ref _From, value); }

        TimeSpan _FromTime;
        [TimeOfDayEditor, EditorSequence(4)]
        public TimeSpan FromTime { get => GetValue(ref _FromTime); set => SetValue(ref _FromTime, value); }

        DateTime _To;
        [DateEditor, RequiredColumn, EditorSequence(5)]
        public DateTime To { get => GetValue(ref _To); set => SetValue(ref _To, value); }

        /// <summary>
        /// Defaults to 23:59:59 so that a request with no end time reaches the end of its To day,
        /// while FromTime defaults to midnight.
        /// </summary>
        TimeSpan _ToTime = new TimeSpan(23, 59, 59);
        [TimeOfDayEditor, EditorSequence(6)]
        public TimeSpan ToTime { get => GetValue(ref _ToTime); set => SetValue(ref _ToTime, value); }

        DocumentLink _Request;
        [EditorSequence(7)]
        public DocumentLink Request { get => GetValue(ref _Request); set => SetValue(ref _Request, value); }

        String _Notes;
        [MemoEditor, EditorSequence(8)]
        public string Notes { get => GetValue(ref _Notes); set => SetValue(ref _Notes, value); }

        LeaveRequestApprovalSetLink _ApprovalSet;
        [Caption("Approval Set"), EditorSequence(9)]
        public LeaveRequestApprovalSetLink ApprovalSet { get => GetValue(ref _ApprovalSet); set => SetValue(ref _ApprovalSet, value); }

        String _OutstandingApprovals;
        /// <summary>
        /// Builds OutstandingApprovals by concatenating Employee.Code from each
        /// LeaveRequestApproval with Status NotYetApproved whose LeaveRequest.ID matches this
        /// request's ID.
        /// </summary>
        class OutstandingApprovalsFormula : ComplexFormulaGenerator<LeaveRequest, string>
        {
            public override IComplexFormulaNode<LeaveRequest, string> GetFormula()
            {
                return Aggregate<LeaveRequestApproval>(AggregateCalculation.Concat, x => x.Property(x => x.Employee.Code), Filter<LeaveRequestApproval>.Where(x => x.Status).IsEqualTo(LeaveRequestApprovalStatus.NotYetApproved)).WithLink(x => x.LeaveRequest.ID, x => x.ID);
            }
        }
        [ComplexFormula(typeof(OutstandingApprovalsFormula)), Editable(Editable.Hidden)]   
        public string OutstandingApprovals { get => GetValue(ref _OutstandingApprovals); set => SetValue(ref _OutstandingApprovals, value); }

        /// <summary>
        /// New requests start as InProgress; the status is hidden from editing and logged.
        /// </summary>
        private LeaveRequestStatus _Status = LeaveRequestStatus.InProgress;
        [Editable(Editable.Hidden), RequiredColumn, EnumLookupEditor(typeof(LeaveRequestStatus)), LoggableProperty, EditorSequence(10)]
        public LeaveRequestStatus Status { get => GetValue(ref _Status); set => SetValue(ref _Status, value); }


        String _StatusNotes;
        [MemoEditor, EditorSequence(11), Caption("Response")]
        public string StatusNotes { get => GetValue(ref _StatusNotes); set => SetValue(ref _StatusNotes, value); }

        DateTime _DataEntered;
        [TimestampEditor, EditorSequence("Internal Notes", 1)]
        public DateTime DataEntered { get => GetValue(ref _DataEntered); set => SetValue(ref _DataEntered, value); }


        String _InternalNotes;
        [MemoEditor, EditorSequence("Internal Notes", 2)]
        public string InternalNotes { get => GetValue(ref _InternalNotes); set => SetValue(ref _InternalNotes, value); }

        DateTime _Processed;
        [TimestampEditor(Editable = Editable.ReadOnly), RequiredColumn, EditorSequence("Internal Notes", 3)]
        public DateTime Processed { get => GetValue(ref _Processed); set => SetValue(ref _Processed, value); }

        DateTime _Approved;
        /// <summary>
        /// Obsolete with error set to true, so any code that references it fails to compile;
        /// NullEditor gives it no editor.
        /// </summary>
        [Obsolete("Replaced By Status", true), NullEditor]
        public DateTime Approved { get => GetValue(ref _Approved); set => SetValue(ref _Approved, value); }

        String _ApprovalNotes;
        [Obsolete("Replaced By StatusNotes", true), NullEditor]
        public string ApprovalNotes { get => GetValue(ref _ApprovalNotes); set => SetValue(ref _ApprovalNotes, value); }

        StandardLeaveLink _PublicHoliday;
        /// <summary>
        /// LoadFrom sets this to the ID of the StandardLeave the request was copied from.
        /// </summary>
        [NullEditor, EntityRelationship(DeleteAction.Ignore)]
        public StandardLeaveLink PublicHoliday { get => GetValue(ref _PublicHoliday); set => SetValue(ref _PublicHoliday, value); }

        /// <summary>
        /// Registers ApprovalSet.ID, Code and Description as linked to the matching fields of
        /// Employee.LeaveRequestApprovalSet, keyed by that set's ID, Code and Description.
        /// </summary>
        static LeaveRequest()
        {
            LinkedProperties.Register<LeaveRequest, LeaveRequestApprovalSetLink, Guid>(
                x => x.Employee.LeaveRequestApprovalSet, x => x.ID, x => x.ApprovalSet.ID, null
            );
            LinkedProperties.Register<LeaveRequest, LeaveRequestApprovalSetLink, string>(
                x => x.Employee.LeaveRequestApprovalSet, x => x.Code, x => x.ApprovalSet.Code, null
            );
            LinkedProperties.Register<LeaveRequest, LeaveRequestApprovalSetLink, string>(
                x => x.Employee.LeaveRequestApprovalSet, x => x.Description, x => x.ApprovalSet.Description, null
            );
        }

        /// <summary>
        /// Copies the date and time range and the leave type from standardleave, puts its Name into
        /// Notes and records its ID in PublicHoliday. Employee is not touched, so the caller must
        /// set it. Returns this so calls can be chained; standardleave and its LeaveType must not
        /// be null.
        /// </summary>
        public LeaveRequest LoadFrom(StandardLeave standardleave)
        {
            PublicHoliday.ID = standardleave.ID;
            From = standardleave.From;
            FromTime = standardleave.FromTime;
            To = standardleave.To;
            ToTime = standardleave.ToTime;
            LeaveType.ID = standardleave.LeaveType.ID;
            Notes = standardleave.Name;
            return this;
        }

        /// <summary>
        /// Newest From date first; requests with the same From are ordered by employee name
        /// ascending.
        /// </summary>
        public static SortOrder<LeaveRequest> SortOrder()
        {
            return new SortOrder<LeaveRequest>(x => x.From, SortDirection.Descending)
                .ThenBy(x => x.Employee.Name, SortDirection.Ascending);
        }

        public override string ToString()
        {
            // Prints the employee name, the leave type description, the From and To dates in
            // two-digit day, short month and two-digit year form, then the Status.
            return $"{Employee.Name}: {LeaveType.Description} {From:dd MMM yy} - {To:dd MMM yy} {Status}";
        }

        int _OpenForms;
        /// <summary>
        /// Count of forms not yet completed, computed by LeaveRequestOpenFormCount; optional in
        /// views and never editable.
        /// </summary>
        [Aggregate(typeof(LeaveRequestOpenFormCount)), IntegerEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public int OpenForms { get => GetValue(ref _OpenForms); set => SetValue(ref _OpenForms, value); }

        int _FormCount;
        /// <summary>
        /// Count of all linked forms, from LeaveRequestTotalFormCount.
        /// </summary>
        [Aggregate(typeof(Classes.LeaveRequestTotalFormCount)), IntegerEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public int FormCount { get => GetValue(ref _FormCount); set => SetValue(ref _FormCount, value); }
    }
}
