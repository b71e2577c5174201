using System.Collections.Generic;
using ObmeLor.Integration.Quaravel;

namespace PrivaTor.Integrations.V6;

public class V6Labour : V6BOMItem, IQuaravelLabour
{
    /// <summary>
    /// Labour hours summed per labour code; the "1=1" is swapped for the quote or item filter.
    /// </summary>
    public static string SQL = @"
select
    l.LABOUR_CODE as Code,
    l.DESCR as Description,
    sum(bl.LABOUR_TIME) as Quantity,
    l.COST as Cost 
from
    bom_labour bl
join
    labour l on bl.LABOUR_LIB_ID = l.LABOUR_LIB_ID and bl.LABOUR_ID = l.LABOUR_ID
join
    quote_item qi on bl.QUOTE_ITEM_ID = qi.QUOTE_ITEM_ID
join
    quote q on qi.QUOTE_ID = q.QUOTE_ID
where
    1=1
and
    qi.quote_vers_start <= q.quote_vers and qi.quote_vers_stop >= q.quote_vers
group by
    l.LABOUR_CODE, l.DESCR, l.COST
";
}
