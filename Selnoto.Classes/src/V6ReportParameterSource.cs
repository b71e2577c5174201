using System.Linq;

namespace Selnoto.Classes;

/// <summary>
/// Only QuoteNumPrefix, QuoteNumSuffix and QuoteNum read the Quote Number field. Prefix takes its
/// letters, Suffix its digits, QuoteNum both. Zero is Blank.
/// </summary>
public enum V6ReportParameterSource
{
    Blank = 0, // No Source, Specify a value for this parameter.
    CustomValue = 1, // Use value specifed here for this parameter.
    QuoteNumPrefix = 2, // Retrieve alpha characters from Quote Number field specified under Data Source
    QuoteNumSuffix = 3, // Retrieve numeric characters from Quote Number field specified under Data Source
    QuoteNum = 4, // Retrieve both alpha+numeric characters from Quote Number field specified under Data Source
    QuoteItemId = 5, // Retrieve numeric characters from Quote Item Id field specified under Data Source
    Fixed = CustomValue, QuotePref = QuoteNumPrefix, QuotePrefix = QuoteNumPrefix, QuoteSuff = QuoteNumSuffix, QuoteSuffix = QuoteNumSuffix, QuoteNumber = QuoteNum, QuoteID = QuoteItemId, QuoteItemID = QuoteItemId
}
