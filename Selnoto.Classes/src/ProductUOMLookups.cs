/*
 * Lookup setup for ProductUOM: loads ID, Code and Description, defines no filter by returning
 * null, and orders entries by Code.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ProductUOMLookups : EntityLookup<ProductUOM>
    {
        public override Columns<ProductUOM> DefineColumns()
        {
            return Columns.None<ProductUOM>().Add(x => x.ID, x => x.Code, x => x.Description);
        }

        public override Filter<ProductUOM>? DefineFilter()
        {
            return null;
        }

        public override SortOrder<ProductUOM>? DefineSortOrder()
        {
            return new SortOrder<ProductUOM>(x => x.Code);
        }
    }

}
