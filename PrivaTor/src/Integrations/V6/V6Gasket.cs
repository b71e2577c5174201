using System.Collections.Generic;
using ObmeLor.Integration.Quaravel;

namespace PrivaTor.Integrations.V6;

/// <summary>
/// Quantity is the total gasket length per code, priced by COST_LENGTH. Lines split by cost, and
/// only items within the quote's current version count.
/// </summary>
public class V6Gasket : V6BOMItem, IQuaravelGasket
{
    public string Group { get; set; } = "";
    public string Supplier { get; set; } = "";
    public string Finish { get; set; } = "";
    public double Length { get; set; }

    /// <summary>
    /// Gasket lengths summed per code; the "1=1" is swapped for the quote or item filter.
    /// </summary>
    public static string SQL = @"
select
    g.GASKET_CODE as Code,
    g.DESCR as Description,
    sum(bg.GASKET_LENGTH) as Quantity,
    g.COST_LENGTH as Cost 
from
    bom_gasket bg
join
    gasket g on bg.GASKET_LIB_ID = g.GASKET_LIB_ID and bg.GASKET_ID = g.GASKET_ID
join
    quote_item qi on bg.QUOTE_ITEM_ID = qi.QUOTE_ITEM_ID
join
    quote q on qi.QUOTE_ID = q.QUOTE_ID
where
    1=1
and
    qi.quote_vers_start <= q.quote_vers and qi.quote_vers_stop >= q.quote_vers
group by
    g.GASKET_CODE, g.DESCR, g.COST_LENGTH
";
}
