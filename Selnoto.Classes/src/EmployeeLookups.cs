/*
 * Chooses which employees are offered when picking one: a non-empty ID, currently within their
 * start and finish dates, listed by name.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    public class EmployeeLookups : EntityLookup<Employee>
    {
        public override Columns<Employee> DefineColumns()
        {
            return Columns.None<Employee>().Add(x => x.ID, x => x.Name);
        }

        public override Filter<Employee> DefineFilter()
        {
            var filter = new Filter<Employee>(x => x.ID).IsNotEqualTo(Guid.Empty);

            filter.Ands.Add(new Filter<Employee>(x => x.StartDate).IsEqualTo(DateTime.MinValue).Or(x => x.StartDate).IsLessThanOrEqualToConstant(FilterConstant.Today));
            // An unset date (DateTime.MinValue) passes either check. For example, an unset start
            // date with a finish date of yesterday fails this second check, so that employee is
            // left out.
            filter.Ands.Add(new Filter<Employee>(x => x.FinishDate).IsEqualTo(DateTime.MinValue).Or(x => x.FinishDate).IsGreaterThanOrEqualToConstant(FilterConstant.Today));
            return filter;
        }

        public override SortOrder<Employee> DefineSortOrder()
        {
            return new SortOrder<Employee>(p => p.Name, SortDirection.Ascending);
        }
    }
}
