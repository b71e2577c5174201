using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Open (0) is the default.
    /// </summary>
    public enum KanbanStatus
    {
        Open, InProgress, Waiting, Complete, Cancelled,
        Completed = Complete, Archived = Complete, Active = InProgress, Sent = InProgress, Partially = InProgress, Picked = InProgress,
        Pending = Open, Unallocated = Open, None = Open, NotStarted = Open, Ordered = Open, Filled = Waiting,
        ToDo = Open, Todo = Open, toDo = Open, New = Open, Planned = Open, Current = InProgress, WaitingForOthers = Waiting
    }
    
    public interface IKanban
    {
        Guid ID { get; set; }

        /// <summary>
        /// The number of attachments
        /// </summary>
        int Attachments { get; set; }

        /// <summary>
        /// Current status of the Kanban Task
        /// </summary>
        KanbanStatus Status { get; set; }

        /// <summary>
        /// Indicates if this Kanban Task should only be visible to the employee it is assigned to
        /// </summary>
        bool Private { get; set; }
        
        /// <summary>
        /// The date this Kanban Task was closed (no longer appears on Kanban board)
        /// </summary>
        DateTime Closed { get; set; }
        
        /// <summary>
        /// The date this Kanban Task was completed (completion information entered)
        /// </summary>
        DateTime Completed { get; set; }

        /// <summary>
        /// A more detailed description of the Kanban Task
        /// </summary>
        String Description { get; set; }
        
        /// <summary>
        /// When the Kanban Task is due
        /// </summary>
        DateTime DueDate { get; set; }
        
        /// <summary>
        /// The employee the Kanban Task is assigned to.
        /// </summary>
        EmployeeLink Employee { get; set; }
        
        /// <summary>
        /// The job associated with this Kanban Task
        /// </summary>
        JobLink Job { get; set; }
        
        /// <summary>
        /// The employee who is managing this Kanban Task
        /// </summary>
        EmployeeLink Manager { get; set; }

        /// <summary>
        /// The completion notes for this Kanban Task
        /// </summary>
        String[] Notes { get; set; }
        
        /// <summary>
        /// The humanly readable task number
        /// </summary>
        Int32 Number { get; set; }
        
        /// <summary>
        /// The short summary for the Kanban Task
        /// </summary>
        String Summary { get; set; }
        
        /// <summary>
        /// The short title for the Kanban Task
        /// </summary>
        String Title { get; set; }
        
        /// <summary>
        /// The type of this Kanban Task
        /// </summary>
        KanbanTypeLink Type { get; set; }

        /// <summary>
        /// The task's priority, as a link.
        /// </summary>
        KanbanPriorityLink Priority { get; set; }

        /// <summary>
        /// Indicates if this Kanban Task is completed (completion data entered) and should not be changed
        /// if you change this, you render the completed kanban completion data wrong!
        /// </summary>
        bool Locked { get; set; }
    }
}
