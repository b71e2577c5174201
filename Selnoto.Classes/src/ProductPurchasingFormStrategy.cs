/*
 * Four purchasing form strategies, each given one alias sharing its numeric value.
 */
namespace Selnoto.Classes
{
    public enum ProductPurchasingFormStrategy
    {
        One = 0,
        All = 1,
        MaximumOf = 2,
        OnePer = 3,
        None = One, EachItem = All, FixedValue = MaximumOf, ItemsPerForm = OnePer
    }
}
