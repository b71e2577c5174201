/*
 * Lists leave requests by ID, employee name and From/To dates; DefineFilter returns no condition.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class LeaveRequestLookups : EntityLookup<LeaveRequest>
    {
        public override Columns<LeaveRequest> DefineColumns()
        {
            return Columns.None<LeaveRequest>().Add(
                x => x.ID,
                x => x.Employee.Name,
                x => x.From,
                x => x.To
            );
        }
        
        public override Filter<LeaveRequest> DefineFilter()
        {
            return null;
        }

        public override SortOrder<LeaveRequest> DefineSortOrder()
        {
            // Sorting descending on From puts the most recent leave at the top.
            return new SortOrder<LeaveRequest>(x => x.From, SortDirection.Descending);
        }
    }
}
