/*
 * Lookup setup for employee notes: no filter is defined, and results are ordered by date, oldest
 * first.
 */
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class EmployeeNoteLookups : EntityLookup<EmployeeNote> {

        public override Filter<EmployeeNote> DefineFilter()
        {
            return null;
        }

        public override SortOrder<EmployeeNote> DefineSortOrder()
        {
            return new SortOrder<EmployeeNote>(p => p.Date, SortDirection.Ascending);
        }
    }
}
