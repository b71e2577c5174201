/*
 * Lists ManufacturingTemplate rows for lookup with only the ID and Name columns, no filter, sorted
 * by Code.
 */
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ManufacturingTemplateLookups : EntityLookup<ManufacturingTemplate>
    {
        public override Columns<ManufacturingTemplate> DefineColumns()
        {
            return Columns.None<ManufacturingTemplate>().Add(
                x => x.ID,
                x => x.Name
            );
        }

        public override Filter<ManufacturingTemplate>? DefineFilter()
        {
            return null;
        }
        
        public override SortOrder<ManufacturingTemplate> DefineSortOrder()
        {
            // Ordering uses Code, so templates appear in code order, for example T1 before T2,
            // whatever their names.
            return new SortOrder<ManufacturingTemplate>(x=>x.Code);
        }
    }
}
