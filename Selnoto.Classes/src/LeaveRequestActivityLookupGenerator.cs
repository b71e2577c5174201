/*
 * Lists only the leave activities of the first leave request's employee, for choosing a leave
 * request's activity.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    internal class LeaveRequestActivityLookupGenerator : BaseActivityLookupGenerator<LeaveRequest>
    {
        public LeaveRequestActivityLookupGenerator(LeaveRequest[] items) : base(items)
        {
        }

        protected override Guid EmployeeID()
        {
            // With no leave requests, the filter compares the employee ID against
            // CoreUtils.FullGuid.
            if (Items == null || !Items.Any())
            {
                return CoreUtils.FullGuid;
            }

            return Items.FirstOrDefault()!.Employee.ID;
        }
        
        protected override Filter<EmployeeActivity> CreateFilter()
        {
            // The opposite of the timesheet and assignment lookups: IsLeave must be true.
            return base.CreateFilter()
                .And(x => x.Activity.IsLeave)
                .IsEqualTo(true);
        }
    }
}
