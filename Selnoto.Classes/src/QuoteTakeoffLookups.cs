/*
 * Defines the QuoteTakeoff lookup: the default-visible columns, a filter on ID and sorting by
 * Sequence.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class QuoteTakeoffLookups : EntityLookup<QuoteTakeoff>
    {
        public override Columns<QuoteTakeoff> DefineColumns()
        {
            // The ID and the visible columns.
            return new Columns<QuoteTakeoff>(ColumnTypeFlags.DefaultVisible);
        }

        public override Filter<QuoteTakeoff> DefineFilter()
        {
            // Only a record whose ID equals CoreUtils.FullGuid passes, so every other record is
            // left out of the lookup.
            return Filter<QuoteTakeoff>.Where(x => x.ID).IsEqualTo(CoreUtils.FullGuid);
        }

        public override SortOrder<QuoteTakeoff> DefineSortOrder()
        {
            
            return new SortOrder<QuoteTakeoff>(x => x.Sequence);
        }
    }
}
