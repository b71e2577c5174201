/*
 * Default lookup for supplier products: each row loads its ID and the supplier's code and name, no
 * filter is defined (null), and results sort by supplier code.
 */
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class SupplierProductLookup : EntityLookup<SupplierProduct>
    {
        public override Columns<SupplierProduct> DefineColumns()
        {
            return Columns.None<SupplierProduct>().Add(new Expression<System.Func<SupplierProduct, object>>[3]
            {
                (SupplierProduct x) => x.ID,
                (SupplierProduct x) => x.Supplier.Code,
                (SupplierProduct x) => x.Supplier.Name
            });
        }

        public override Filter<SupplierProduct> DefineFilter()
        {
            return null;
        }

        public override SortOrder<SupplierProduct> DefineSortOrder()
        {
            return new SortOrder<SupplierProduct>((SupplierProduct x) => x.Supplier.Code);
        }
    }
}
