/*
 * Defines how Requisition rows are listed for lookup: ID, number and the job's name as columns,
 * only unarchived rows, sorted by number.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Obsolete("Replaced with PickingListLookups")]
    public class RequisitionLookups : EntityLookup<Requisition>
    {
        public override Columns<Requisition> DefineColumns()
        {
            return Columns.None<Requisition>().Add(
                x=>x.ID,
                x=>x.Number,
                x=>x.Job.Name
                );
        }

        public override Filter<Requisition> DefineFilter()
        {
            // An Archived value of DateTime.MinValue, the default of an unset DateTime, marks a
            // requisition as not archived.
            return Filter<Requisition>.Where(x => x.Archived).IsEqualTo(DateTime.MinValue);
        }

        public override SortOrder<Requisition> DefineSortOrder()
        {
            return new SortOrder<Requisition>(x => x.Number);
        }
    }
}
