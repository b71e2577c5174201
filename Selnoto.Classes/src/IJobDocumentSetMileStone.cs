/*
 * Declares milestone statuses and a milestone record with type, revision, status, due, issued,
 * submitted, expected and closed dates and an employee; IDataEntryInstance adds DataEntered.
 */
using System;

namespace Selnoto.Classes
{
    public enum JobDocumentSetMileStoneStatus
    {
        Unknown, NotStarted, InProgress, OnHold, InfoRequired, Submitted, Approved, Rejected, Cancelled,
        /// <summary>
        /// These aliases map many labels onto nine stored values, so Completed reads back as
        /// Approved and Failed as Cancelled; ToString cannot tell an alias from its target.
        /// </summary>
        Completed = Approved, Pending = Submitted, AwaitingApproval = Submitted, NoStatus = Unknown, Instruction = NotStarted, Assigned = NotStarted, Issued = InProgress, AreYouFinished = OnHold, Incomplete = OnHold, AwaitingQuote = InfoRequired, NeedsRevision = InfoRequired, ForReview = Rejected, Closed = Cancelled, Failed = Cancelled
    }
    
    public interface IJobDocumentSetMileStone : IDataEntryInstance
    {
        JobDocumentSetMileStoneTypelink Type { get; set; }
        String Revision { get; set; }

        JobDocumentSetMileStoneStatus Status { get; set; }
        
        DateTime Due { get; set; }
        
        DateTime Issued { get; set; }
        
        DateTime Submitted { get; set; }
        
        DateTime Expected { get; set; } 
        
        DateTime Closed { get; set; }

        EmployeeLink Employee { get; set; }
    }
}
