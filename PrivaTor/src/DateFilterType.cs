/*
 * Enumerates preset date ranges for filtering, plus Custom and None choices.
 */
namespace PrivaTor
{
    public enum DateFilterType
    {
        Today,
        Yesterday,
        Week,
        SevenDays,
        Month,
        ThirtyDays,
        Year,
        TwelveMonths,
        Custom,
        None
    }
}
