/*
 * Configures the KitCondition lookup: columns ID, Code and Description, ordered by Code, and
 * DefineFilter returns null instead of building a filter.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class KitConditionLookup : EntityLookup<KitCondition>
    {

        public override Columns<KitCondition> DefineColumns()
        {
            return Columns.None<KitCondition>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description);
        }

        public override SortOrder<KitCondition> DefineSortOrder()
        {
            return new SortOrder<KitCondition>(x => x.Code);
        }

        public override Filter<KitCondition> DefineFilter()
        {
            return null;
        }

    }
}
