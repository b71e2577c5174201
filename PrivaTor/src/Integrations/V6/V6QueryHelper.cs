/*
 * Builds the final SQL by taking a user query, or the fallback when the query is null or blank.
 * Every "1=1" clause, with any spacing, is then replaced by a quote, variation or item filter. If
 * the text contains no such clause, it comes back unfiltered.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrivaTor.Integrations.V6;

public static class V6QueryHelper
{
    /// <summary>
    /// The number is inserted as a string literal, and single quotes in the variation are doubled.
    /// A null variation gives '' here, which matches an empty or NULL suffix.
    /// </summary>
    private static string QuoteFilter(int number, string variation)
    {
        // For number 1042 and variation "A", this gives "q.quote_num = '1042' and
        // coalesce(q.quote_num_suff,'') = 'A'" followed by the latest-revision test.
        return $"q.quote_num = '{number}' and coalesce(q.quote_num_suff,'') = '{variation?.Replace("'", "''")}' " +
               $"and q.quote_vers = (select max(quote_vers) from quote where quote_id = q.quote_id) ";
    }

    private static string VariationFilter(int number)
    {
        // This is the reverse of QuoteFilter's suffix test: it keeps only rows with a non-empty
        // suffix, meaning every variation of that quote number.
        return $"q.quote_num = '{number}' and coalesce(q.quote_num_suff,'') <> '' " +
               $"and q.quote_vers = (select max(quote_vers) from quote where quote_id = q.quote_id) ";
    }

    private static string ItemFilter(IEnumerable<int> quoteitems)
    {
        // Items 5 and 9 give "qi.quote_item_id in (5,9) ".
        return $"qi.quote_item_id in ({string.Join(",", quoteitems)}) ";
    }

    public static string CheckQuoteQuery(string query, string fallback, int number, string variation)
    {
        return Regex.Replace(string.IsNullOrWhiteSpace(query) ? fallback : query, @"1\s*=\s*1", QuoteFilter(number, variation));
    }

    public static string CheckVariationQuery(string query, string fallback, int number)
    {
        return Regex.Replace(string.IsNullOrWhiteSpace(query) ? fallback : query, @"1\s*=\s*1", VariationFilter(number));
    }

    public static string CheckItemQuery(string query, string fallback, IEnumerable<int> quoteitems)
    {
        return Regex.Replace(string.IsNullOrWhiteSpace(query) ? fallback : query, @"1\s*=\s*1", ItemFilter(quoteitems));
    }
}
