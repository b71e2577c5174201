/*
 * Lookup definition for foreign currencies. It keeps only active ones, sorted by code, and fetches
 * ID, Description and ExchangeRate so FormatLookup can show the description with the rate to two
 * decimals.
 */
using ObmeLor.Core;
using System.Collections.Generic;

namespace Selnoto.Classes
{
    public class ForeignCurrencyLookups : EntityLookup<ForeignCurrency>
    {
        public override Filter<ForeignCurrency> DefineFilter()
        {
            return FilterBuilder.IsEqualTo(Filter<ForeignCurrency>.Where(x => x.Active), true);
        }

        public override SortOrder<ForeignCurrency> DefineSortOrder()
        {
            return new SortOrder<ForeignCurrency>(x => x.Code);
        }

        public override Columns<ForeignCurrency> DefineColumns()
        {
            return base.DefineColumns().Add(x => x.ID).Add(x => x.Description).Add(x => x.ExchangeRate);
        }

        public override string FormatLookup(Dictionary<string, object> values, IEnumerable<string> exclude)
        {
            // Depends on DefineColumns having added Description and ExchangeRate; a rate of 1.5
            // shows as (1.50) after the description. The exclude list is not read.
            return $"{values["Description"]} ({values["ExchangeRate"]:F2})";
        }
    }
}
