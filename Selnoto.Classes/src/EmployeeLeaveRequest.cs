using System;
using ObmeLor.Core;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Selnoto.Classes
{
    /// <summary>
    /// Indicates an employee leave request needs a response from a manager
    /// </summary>
    public enum LeaveRequestApprovalStatus
    {
        /// <summary>
        /// Approved comes first and is therefore the default (0); do not rely on the default value
        /// to mean "pending".
        /// </summary>
        Approved, NotYetApproved, Rejected,
        Declined = Rejected, Pending = NotYetApproved, APPROVED = Approved, DECLINED = Rejected, NOT_SET = NotYetApproved, Waiting = NotYetApproved
    }
    
    /// <summary>
    /// NotSubmitted (0) is the default, so a new request starts unsubmitted.
    /// </summary>
    public enum LeaveRequestStatus
    {
        NotSubmitted, InProgress, Approved, Rejected, Submitted, Cancelled,
        Declined = Rejected, Pending = Submitted, AwaitingApproval = Submitted, Open = InProgress
    }

    /// <summary>
    /// Start and end are split into a date (From/To) and a time of day (FromTime/ToTime).
    /// </summary>
    public interface IEmployeeLeaveRequest
    {
        /// <summary>
        /// Gets or Sets the employee link for the leave request
        /// </summary>
        EmployeeLink EmployeeLink { get; set; }
        
        /// <summary>
        /// Gets or Sets the type of leave for the leave request
        /// </summary>
        LeaveRequestActivityLink LeaveType { get; set; }
        
        /// <summary>
        /// Gets or Sets the start of the leave request
        /// </summary>
        DateTime From { get; set; }

        /// <summary>
        /// The time of day on the From date at which leave starts.
        /// </summary>
        TimeSpan FromTime { get; set; }
        
        /// <summary>
        /// Gets or Sets the end of the leave request
        /// </summary>
        DateTime To { get; set; }
        
        /// <summary>
        /// The time of day on the To date at which leave ends.
        /// </summary>
        TimeSpan ToTime { get; set; }
        
        /// <summary>
        /// Gets or Sets the date that the leave request was approved
        /// </summary>
        DateTime Approved { get; set; }
        
        /// <summary>
        /// Gets or Sets the status of the leave request
        /// </summary>
        LeaveRequestStatus Status { get; set; }

        /// <summary>
        /// The leave request this record belongs to, if there is one.
        /// </summary>
        LeaveRequestLink LeaveRequest { get; set; }

        /// <summary>
        /// Set when the leave comes from a standard leave period rather than an individual request.
        /// </summary>
        StandardLeaveLink StandardLeave { get; set; }
    }
}
