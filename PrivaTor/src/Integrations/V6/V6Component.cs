using System.Collections.Generic;
using ObmeLor.Integration.Quaravel;

namespace PrivaTor.Integrations.V6;

/// <summary>
/// Lines are grouped by code, description and cost, so one code at two costs gives two lines.
/// PackSize is always 1.0. Only items whose version range holds the quote's current version count.
/// </summary>
public class V6Component : V6BOMItem, IQuaravelComponent
{
    public string Group { get; set; } = "";
    public string Supplier { get; set; } = "";
    public string Finish { get; set; } = "";
    public double PackSize { get; set; }

    /// <summary>
    /// PackSize is checked on top of the base fields, since this item type carries it.
    /// </summary>
    public override void ValidateQuery(string sql, List<string> errors)
    {
        base.ValidateQuery(sql, errors);
        ValidateField(sql, "PackSize", errors);
    }

    /// <summary>
    /// Component (sundry) counts summed per code; the "1=1" is swapped for the quote or item
    /// filter.
    /// </summary>
    public static string SQL = @"
select
    c.COMP_CODE as Code,
    c.DESCR as Description,
    1.0 as PackSize,
    sum(bc.COMP_COUNT) as Quantity,
    c.COST as Cost 
from
    bom_comp bc
join
    comp c on bc.COMP_LIB_ID = c.COMP_LIB_ID and bc.COMP_ID = c.COMP_ID
join
    quote_item qi on bc.QUOTE_ITEM_ID = qi.QUOTE_ITEM_ID
join
    quote q on qi.QUOTE_ID = q.QUOTE_ID
where
    1=1
and
    qi.quote_vers_start <= q.quote_vers and qi.quote_vers_stop >= q.quote_vers
group by
    c.COMP_CODE, c.DESCR, c.COST
";
}
