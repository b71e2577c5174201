/*
 * Sets how assignments appear in lookup lists: ID, number, date, employee name, and booked start
 * and duration, with no filter. Rows sort by date, then employee name, then booked start, so one
 * day's assignments group by employee in time order.
 */
using System.Data;
using System.Linq;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class AssignmentLookups : EntityLookup<Assignment>
    {
        public override Columns<Assignment> DefineColumns()
        {
            return Columns.None<Assignment>()
                .Add(x => x.ID, x => x.Number, x => x.Date, x => x.Employee.Name, x => x.Booked.Start, x => x.Booked.Duration);
        }

        public override Filter<Assignment> DefineFilter() => null;

        public override SortOrder<Assignment> DefineSortOrder()
        {
            return new SortOrder<Assignment>(x => x.Date, SortDirection.Ascending)
                .ThenBy(x => x.Employee.Name, SortDirection.Ascending)
                .ThenBy(x => x.Booked.Start, SortDirection.Ascending);
        }
    }
}
