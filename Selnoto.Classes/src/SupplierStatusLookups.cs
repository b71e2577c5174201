/*
 * Default lookup for supplier statuses: it loads the columns flagged as default-visible, defines
 * no filter (null) and sorts by Description.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class SupplierStatusLookups : EntityLookup<SupplierStatus>
    {
        public override Columns<SupplierStatus> DefineColumns()
        {
            return new Columns<SupplierStatus>(ColumnTypeFlags.DefaultVisible);
        }

        public override Filter<SupplierStatus> DefineFilter()
        {
            return null;
        }

        public override SortOrder<SupplierStatus> DefineSortOrder()
        {
            return new SortOrder<SupplierStatus>((SupplierStatus x) => x.Description);
        }
    }
}
