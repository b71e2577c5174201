/*
 * Two price types; Fixed, Markup and MarkUpOnCost alias them by value.
 */
namespace Selnoto.Classes
{
    public enum ProductPriceType
    {
        FixedPrice = 0,
        CostPlus = 1,
        Fixed = FixedPrice, Markup = CostPlus, MarkUpOnCost = CostPlus
    }
}
