/*
 * Loads cost sheets with their kits and, through each kit, the kit's products, chaining two child
 * tables by alias.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class CostSheetDataModel : BaseDataModel<CostSheet>
    {
        public CostSheetDataModel(Filter<CostSheet> filter) : base(filter)
        {
            AddChildTable<CostSheet, CostSheetKit>(x => x.ID, x => x.CostSheet.ID, childalias: "CostSheet_CostSheetKit");
            // The parent alias must equal the child alias given above, so kit products attach to
            // cost-sheet kits by matching Kit.ID.
            AddChildTable<CostSheetKit, KitProduct>(x => x.Kit.ID, x => x.Kit.ID, 
                parentalias: "CostSheet_CostSheetKit",
                childalias: "CostSheet_CostSheetKit_KitProduct");
        }

        public override string Name => "Cost Sheets";
    }
}
