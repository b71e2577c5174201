/*
 * A variation of a quote, meaning a quote row with a number suffix. It holds the suffix as ID,
 * plus a reference format and a default query.
 */
using System.Collections.Generic;
using ObmeLor.Core;

namespace PrivaTor.Integrations.V6;

public class V6Variation : V6Object
{
    [CodeEditor(Visible = Visible.Auto)]
    [EditorSequence(1)]
    [RequiredColumn]
    public string ID { get; set; }
    [EditorSequence(2)]
    [RequiredColumn]
    [TextBoxEditor(Visible = Visible.Auto)]
    public string Description { get; set; }
    [EditorSequence(3)]
    [CurrencyEditor]
    public double SellPrice { get; set; }
    public int QuoteID { get; set; }

    public override void ValidateQuery(string sql, List<string> errors)
    {
        ValidateField(sql, "ID", errors);
        ValidateField(sql, "Description", errors);
    }

    /// <summary>
    /// The reference uses the suffix, so ID "A" gives "V6:A".
    /// </summary>
    public string GetReference()
    {
        return "V6:" + ID;
    }

    public static bool ParseReference(string reference, out string variation)
    {
        variation = "";
        if (reference?.StartsWith("V6:") != true)
            return false;

        var terms = reference.Split(':');
        if (terms.Length < 2)
            return false;

        // The text after the first colon becomes the variation. "V6:" returns true with an empty
        // variation, and "V6:A:x" gives "A".
        if(terms.Length > 1)
            variation = terms[1];

        return true;
    }

    /// <summary>
    /// QuoteID feeds V6ElevationSelection, which switches the project ID to it. Only non-empty
    /// suffixes qualify.
    /// </summary>
    public static string SQL = @"
select
    q.QUOTE_ID as QuoteID,
    q.QUOTE_NUM_SUFF as ID,
    q.QUOTE_TITLE as Description,
    q.nett_sell_price + q.nett_sell_prc_lab as SellPrice 
from
    Quote q
where
    1=1
and 
    coalesce(q.QUOTE_NUM_SUFF,'') <> ''
";
}
