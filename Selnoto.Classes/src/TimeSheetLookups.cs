/*
 * Default lookup for time sheets. It shows ID, date, employee name, start and duration, applies no
 * filter, and lists the newest dates first.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class TimeSheetLookups : EntityLookup<TimeSheet>
    {
        public override Columns<TimeSheet> DefineColumns()
        {
            return Columns.None<TimeSheet>().Add(
                x => x.ID,
                x => x.Date,
                x => x.Employee.Name,
                x => x.Start,
                x => x.Duration);
        }

        public override Filter<TimeSheet>? DefineFilter()
        {
            return null;
        }

        public override SortOrder<TimeSheet>? DefineSortOrder()
        {
            // Within one date, sheets are ordered by employee name and then by start time.
            return new SortOrder<TimeSheet>(x => x.Date, SortDirection.Descending)
                .ThenBy(x => x.Employee.Name)
                .ThenBy(x => x.Start);
        }
    }
}
