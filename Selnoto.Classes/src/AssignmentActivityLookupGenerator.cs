/*
 * Lists the non-leave activities of the first assignment's employee as lookup choices for
 * assignments.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class AssignmentActivityLookupGenerator : BaseActivityLookupGenerator<Assignment>
    {
        public AssignmentActivityLookupGenerator(Assignment[] items) : base(items) {   
        }

        protected override Guid EmployeeID()
        {
            // With no assignments, the filter compares against CoreUtils.FullGuid; otherwise only
            // the first assignment's employee counts.
            if (Items == null || !Items.Any())
            {
                return CoreUtils.FullGuid;
            }

            return Items.FirstOrDefault()!.Employee.ID;
        }
        
        protected override Filter<EmployeeActivity> CreateFilter()
        {
            // Adds IsLeave = false to the base employee filter.
            return base.CreateFilter()
                .And(x => x.Activity.IsLeave)
                .IsEqualTo(false);
        }   
    }
}
