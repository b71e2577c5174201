/*
 * Two discount group kinds; ProductGroup aliases Discount, Trade aliases Price.
 */
namespace Selnoto.Classes;

public enum SupplierDiscountGroupType
{
    Price = 0,
    Discount = 1,
    Trade = Price, TradePrice = Price, DiscountPercentage = Discount, ProductGroup = Discount
}
