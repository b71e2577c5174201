/*
 * Lists the non-leave activities of the first timesheet's employee as lookup choices for
 * timesheets.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    internal class TimeSheetActivityLookupGenerator : BaseActivityLookupGenerator<TimeSheet>
    {
        public TimeSheetActivityLookupGenerator(TimeSheet[] items) : base(items)
        {
        }

        protected override Guid EmployeeID()
        {
            // With no timesheets, the filter compares against CoreUtils.FullGuid; otherwise only
            // the first timesheet's employee counts.
            if (Items == null || !Items.Any())
            {
                return CoreUtils.FullGuid;
            }

            return Items.FirstOrDefault()!.Employee.ID;
        }
        
        protected override Filter<EmployeeActivity> CreateFilter()
        {
            // Adds IsLeave = false to the base employee filter, so leave activities never appear
            // here.
            return base.CreateFilter()
                .And(x => x.Activity.IsLeave)
                .IsEqualTo(false);
        }
    }
}
