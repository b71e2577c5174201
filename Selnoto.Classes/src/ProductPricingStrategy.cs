namespace Selnoto.Classes
{
    /// <summary>
    /// Values may be stored as numbers, so each one must keep its number.
    /// </summary>
    public enum ProductPricingStrategy
    {
        /// <summary>
        /// The sales price is based on the average cost price of the product
        /// </summary>
        Standard = 0,
        /// <summary>
        /// The sales price is based on the cost price of a subcontract service
        /// </summary>
        Subcontractor = 1,
        /// <summary>
        /// The sales price is based on the costs of a collection of products, which act as an assembly
        /// </summary>
        Kit = 2,
        /// <summary>
        /// Assembly has no description here, unlike Standard, Subcontractor and Kit.
        /// </summary>
        Assembly = 3,
        NotRecommended = 4,
        Wage = 5,
        Cost = Standard, NoWIP = Standard, CostPercentageOnAverageCost = Standard, Markup = Kit, Service = Subcontractor
    }
}
