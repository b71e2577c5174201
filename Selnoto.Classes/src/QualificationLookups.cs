/*
 * Supplies the default Qualification lookup: default-visible columns, no filter, and rows ordered
 * by Description.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class QualificationLookups: EntityLookup<Qualification>
    {
        public override Columns<Qualification> DefineColumns()
        {
            // Shows the ID and the visible columns.
            return new Columns<Qualification>(ColumnTypeFlags.DefaultVisible);
        }

        public override Filter<Qualification>? DefineFilter()
        {
            return null;
        }

        public override SortOrder<Qualification> DefineSortOrder()
        {
            // Only Description is sorted on, so rows with equal descriptions have no set order
            // between them.
            return new SortOrder<Qualification>(x => x.Description);
        }
    }
}
