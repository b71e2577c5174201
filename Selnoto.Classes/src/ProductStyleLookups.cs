/*
 * Lookup setup for ProductStyle: fetches ID, Code and Description, returns a null filter so no
 * restriction is defined, and sorts styles by Code.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ProductStyleLookups : EntityLookup<ProductStyle>
    {
        public override Columns<ProductStyle> DefineColumns() => Columns.None<ProductStyle>()
            .Add(
                x => x.ID,
                x => x.Code,
                x => x.Description
            );

        public override Filter<ProductStyle>? DefineFilter()
        {
            return null;
        }

        public override SortOrder<ProductStyle> DefineSortOrder()
        {
            return new SortOrder<ProductStyle>(x => x.Code);
        }
    }
}
