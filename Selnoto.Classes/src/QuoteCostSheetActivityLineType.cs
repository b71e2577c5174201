/*
 * Header or Costing lines; Kit aliases Header, while Activity, Labour and Item alias Costing.
 */
namespace Selnoto.Classes
{
    public enum QuoteCostSheetActivityLineType
    {
        Header = 0,
        Costing = 1,
        Kit = Header, Activity = Costing, Labour = Costing, Item = Costing
    }
}
