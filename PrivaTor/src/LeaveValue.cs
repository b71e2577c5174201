/*
 * Holds one employee's leave state for one date and is passed as the bound value to the leave
 * converters.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor
{
    public class LeaveValue
    {
        public LeaveValue(Guid id, Guid employee, DateTime date, Guid activity, LeaveRequestStatus status, bool standard)
        {
            ID = id;
            Employee = employee;
            Date = date;
            Activity = activity;
            Status = status;    
            Standard = standard;
        }
        
        /// <summary>
        /// An empty ID marks a date with no leave record; the background converter then colours it
        /// from the employee's roster.
        /// </summary>
        public Guid ID { get; set; }
        public Guid Employee {get;set;}
        public DateTime Date {get;set;}
        public Guid Activity {get;set;}
        public LeaveRequestStatus Status {get;set;}
        public bool Standard {get;set;}
    }
}
