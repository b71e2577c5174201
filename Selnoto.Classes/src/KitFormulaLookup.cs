/*
 * Configures the KitFormula lookup: columns ID, Code and Description, ordered by Code, with
 * DefineFilter returning null rather than a filter.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class KitFormulaLookup : EntityLookup<KitFormula>
    {

        public override Columns<KitFormula> DefineColumns()
        {
            return Columns.None<KitFormula>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description);
        }

        public override SortOrder<KitFormula> DefineSortOrder()
        {
            return new SortOrder<KitFormula>(x => x.Code);
        }

        public override Filter<KitFormula> DefineFilter()
        {
            return null;
        }

    }
}
