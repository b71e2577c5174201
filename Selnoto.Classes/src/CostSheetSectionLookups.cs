/*
 * Configures the CostSheetSection lookup: rows show ID, Code and Description and are ordered by
 * Sequence rather than by Code as the other lookups are, and DefineFilter returns null instead of
 * a filter.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class CostSheetSectionLookups : EntityLookup<CostSheetSection>
    {
        public override Columns<CostSheetSection> DefineColumns()
        {
            return Columns.None<CostSheetSection>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description);
        }

        public override SortOrder<CostSheetSection> DefineSortOrder()
        {
            return new SortOrder<CostSheetSection>(x => x.Sequence);
        }

        public override Filter<CostSheetSection> DefineFilter()
        {
            return null;
        }
    }
}
