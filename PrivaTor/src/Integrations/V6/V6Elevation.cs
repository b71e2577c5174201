using System.Collections.Generic;
using ObmeLor.Core;

namespace PrivaTor.Integrations.V6;

/// <summary>
/// One quote item of a V6 quote, shown for selection as an elevation.
/// </summary>
public class V6Elevation : V6Object
{
    [NullEditor]
    public int ID { get; set; }

    [TextBoxEditor]
    [EditorSequence(1)]
    public string Description { get; set; } = "";

    [IntegerEditor]
    [EditorSequence(2)]
    public int Quantity { get; set; }

    [NullEditor]
    public int Drawings { get; set; }

    public override void ValidateQuery(string sql, List<string> errors)
    {
        ValidateField(sql, "ID", errors);
        ValidateField(sql, "Description", errors);
        ValidateField(sql, "Quantity", errors);
    }

    /// <summary>
    /// The items of the current version of the quote; the "1=1" is swapped for the quote filter.
    /// </summary>
    public static string SQL = @"
select
    qi.QUOTE_ITEM_ID as ID,
    coalesce(nullif(qi.CUST_REF,''), qi.DESCR) as Description,
    qi.QTY as Quantity,
    (select count(*) from quote_item_drawing d where d.QUOTE_ITEM_ID = qi.QUOTE_ITEM_ID) as Drawings 
from
    quote_item qi
join
    quote q on qi.QUOTE_ID = q.QUOTE_ID
where
    1=1
and
    qi.quote_vers_start <= q.quote_vers and qi.quote_vers_stop >= q.quote_vers
";
}
