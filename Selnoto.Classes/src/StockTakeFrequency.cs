/*
 * Stock take frequencies from Never (0) to Yearly (7); None and Unknown alias Never.
 */
namespace Selnoto.Classes;

public enum StockTakeFrequency
{
    Never = 0,
    Daily = 1,
    Weekly = 2,
    Fortnightly = 3,
    Monthly = 4,
    Quarterly = 5,
    TwiceYearly = 6,
    Yearly = 7,
    None = Never, Unknown = Never
}
