/*
 * Sets up the destination picker: it shows ID and Description, applies no filter, and lists
 * destinations by Sequence in ascending order.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Obsolete("Replaced with PickingListDestinationLookups")]
    public class RequisitionDestinationLookups : EntityLookup<RequisitionDestination>
    {
        public override Columns<RequisitionDestination> DefineColumns()
        {
            return Columns.None<RequisitionDestination>().Add(
                x => x.ID,
                x => x.Description);
        }

        public override Filter<RequisitionDestination>? DefineFilter() => null;

        public override SortOrder<RequisitionDestination>? DefineSortOrder() => new SortOrder<RequisitionDestination>(x=>x.Sequence, SortDirection.Ascending);
    }
}
