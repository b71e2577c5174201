/*
 * Sets how consignments appear when picked from a lookup. It shows four columns, lists only
 * consignments whose Closed date is still DateTime.MinValue, and sorts them by Number in ascending
 * order.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ConsignmentLookups : EntityLookup<Consignment>
    {
        public override Columns<Consignment> DefineColumns()
        {
            return Columns.None<Consignment>()
                .Add(x => x.ID, x => x.Number, x => x.Description, x => x.EstimatedWarehouseArrival);
        }

        public override Filter<Consignment> DefineFilter()
        {
            // A Closed value equal to DateTime.MinValue counts as not yet closed, so closed
            // consignments are left out.
            return Filter<Consignment>.Where(x => x.Closed).IsEqualTo(DateTime.MinValue);
        }

        public override SortOrder<Consignment> DefineSortOrder()
        {
            return new SortOrder<Consignment>(x => x.Number, SortDirection.Ascending);
        }
    }
}
