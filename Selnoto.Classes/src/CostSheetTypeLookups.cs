/*
 * Configures the CostSheetType lookup: columns ID, Code and Description, ordered by Code, and
 * DefineFilter returns null rather than building a filter.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class CostSheetTypeLookups : EntityLookup<CostSheetType>
    {
        public override Columns<CostSheetType> DefineColumns(){
            return Columns.None<CostSheetType>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description);
        }

        public override SortOrder<CostSheetType> DefineSortOrder()
        {
            return new SortOrder<CostSheetType>(x => x.Code);
        }

        public override Filter<CostSheetType> DefineFilter()
        {
            return null;
        }
    }
}
