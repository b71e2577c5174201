/*
 * Default lookup for product groups: returns ID, code and description, applies no filter, and
 * sorts by code.
 */
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    public class ProductGroupLookups : ObmeLor.Core.EntityLookup<ProductGroup>
    {
        public override ObmeLor.Core.Columns<ProductGroup> DefineColumns()
            => ObmeLor.Core.Columns.None<ProductGroup>().Add(x => x.ID, x => x.Code, x => x.Description);
                
        public override ObmeLor.Core.Filter<ProductGroup>? DefineFilter() => null;
                    
        public override ObmeLor.Core.SortOrder<ProductGroup>? DefineSortOrder()
            => new (x => x.Code);
    }
}
