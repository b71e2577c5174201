/*
 * Defines how Delivery records appear in lookups: the ID, Number and employee-name columns, a
 * filter that keeps only deliveries whose Completed equals DateTime.MinValue, and ascending order
 * by Number.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class DeliveryLookups : EntityLookup<Delivery>
    {
        public override Columns<Delivery> DefineColumns()
        {
            return Columns.None<Delivery>().Add([
                x => x.ID,
                x => x.Number,
                x => x.Employee.Name
                ]);
        }

        public override Filter<Delivery> DefineFilter()
        {
            return FilterBuilder.IsEqualTo(Filter<Delivery>.Where(x => x.Completed), new DateTime?(DateTime.MinValue));
        }

        public override SortOrder<Delivery> DefineSortOrder()
        {
            // Numbers 7, 2 and 5 are listed as 2, 5, 7.
            return new SortOrder<Delivery>(x => x.Number, SortDirection.Ascending);
        }
    }
}
