/*
 * Holds the display data for one task card, together with a few derived values. EstimatedTimeText,
 * NotesImage, IsAssignee and IsManager are computed on every read from the stored properties.
 * Search gives text matching across several fields, JobSearch matches by job, and KanbanColor
 * picks a card colour from the due and completed dates. DoNotNotify keeps the PropertyChanged
 * weaver from adding change notification, so setting a property raises no event.
 */
using System;
using System.Linq;
using System.ComponentModel;

using System.Windows.Media;
using Selnoto.Classes;
using PropertyChanged;
using PRS.Shared;

namespace PrivaTor
{
    [DoNotNotify]
    public class TaskModel
    {

        /// <summary>
        /// One shared icon for all instances; NotesImage returns it only when Notes has visible
        /// text.
        /// </summary>
        private static readonly ImageSource NotesBubble = Lucide.message_circle;

        #region Properties
        public string Title { get; set; }
        public Guid ID { get; set; }
        public string Description { get; set; }
        public ImageSource Image { get; set; }
        public Color Color { get; set; }
        public bool Attachments { get; set; }
        public DateTime DueDate { get; set; }
        public DateTime CompletedDate { get; set; }
        public Guid EmployeeID { get; set; }
        public string AssignedTo { get; set; }
        public string Manager { get; set; }

        public Guid ManagerID { get; set; }
        public Guid JobID { get; set; }
        public string JobNumber { get; set; }
        public string JobName { get; set; }
        public bool Checked { get; set; }
        public string PriorityColour { get; set; }
        public bool IsPriority { get; set; }

        public string PriorityCode { get; set; }
        public KanbanStatus Status { get; set; }
        public Guid EmployeeCategory { get; set; }
        public KanbanType Type { get; set; }
        public int Number { get; set; }
        public bool Locked { get; set; }
        public TimeSpan EstimatedTime { get; set; }
        /// <summary>
        /// Shows whole hours and zero-padded minutes, so hours beyond a day keep adding up. For
        /// example, 1 day 2 h 5 min gives "26:05".
        /// </summary>
        public string EstimatedTimeText => $"{(int)this.EstimatedTime.TotalHours}:{this.EstimatedTime.Minutes:D2}";

        public bool ShowEmployeeImage { get; set; }

        #endregion

        public string Notes { get; set; }
        public ImageSource NotesImage
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Notes))
                    return NotesBubble;
                return null;
            }
        }

        public bool IsAssignee
        {
            get
            {
                // EmployeeCategory is compared with the assignee and manager IDs; an empty ID
                // never counts as a match.
                return EmployeeID != Guid.Empty && EmployeeCategory == EmployeeID;
            }
        }

        public bool IsManager
        {
            get
            {
                return ManagerID != Guid.Empty && EmployeeCategory == ManagerID;
            }
        }

        public bool Search(string[] searches)
        {
            // Every term must match at least one field, and one unmatched term rejects the task.
            // An empty array returns true.
            foreach (var search in searches)
            {
                // Text fields are compared in upper case, so matching ignores case, and a null
                // field counts as no match. Number is compared as its decimal digits.
                if (
                    !(JobNumber?.ToUpper().Contains(search.ToUpper()) ?? false) &&
                    !(JobName?.ToUpper().Contains(search.ToUpper()) ?? false) &&
                    !(Title?.ToUpper().Contains(search.ToUpper()) ?? false) &&
                    !(Description?.ToUpper().Contains(search.ToUpper()) ?? false) &&
                    !(Manager?.ToUpper().Contains(search.ToUpper()) ?? false) &&
                    !(AssignedTo?.ToUpper().Contains(search.ToUpper()) ?? false) &&
                    !(Number.ToString().Contains(search.ToUpper()))
                )
                    return false;
            }
            return true;
        }

        public bool JobSearch(Guid id)
        {
            return JobID == id;
        }

        public static System.Drawing.Color KanbanColor(DateTime duedate, DateTime completed)
        {
            // A task with no completed date, meaning DateTime.MinValue, is measured against today;
            // a completed task is measured against the date it was completed.
            DateTime current = completed == DateTime.MinValue ? DateTime.Today : completed.Date;
            System.Drawing.Color panelColor = System.Drawing.Color.LightGreen;
            // The checks run in order. With today as the reference: due yesterday gives Salmon;
            // due at any time today gives Orange, because duedate < current fails and the dates
            // match; due in 3 days gives LightYellow; due in 10 days stays LightGreen.
            if (duedate < current)
                panelColor = System.Drawing.Color.Salmon;
            else if (duedate.Date == current)
                panelColor = System.Drawing.Color.Orange;
            else if (duedate < current.AddDays(7))
                panelColor = System.Drawing.Color.LightYellow;
            return panelColor;
        }

    }

}
