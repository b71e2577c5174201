using System.Collections.Generic;
using ObmeLor.Integration.Quaravel;

namespace PrivaTor.Integrations.V6;

public class V6Group : V6Object, IQuaravelGroup
{
    public string Code { get; set; }
    public string Description { get; set; }
    public string Parent { get; set; } = "";

    public override void ValidateQuery(string sql, List<string> errors)
    {
        ValidateField(sql, "Code", errors);
        ValidateField(sql, "Description", errors);
    }

    /// <summary>
    /// One group per kind of BOM line that the quote holds; the "1=1" is swapped for the quote
    /// filter.
    /// </summary>
    public static string SQL = @"
select distinct 
    'PROFILES' as [Code], 
    'Profiles' as [Description]
from 
    bom_piece bp 
join 
    quote_item qi on bp.QUOTE_ITEM_ID = qi.QUOTE_ITEM_ID 
join 
    quote q on qi.QUOTE_ID = q.QUOTE_ID
where 
    1=1 
and 
    qi.quote_vers_start <= q.quote_vers and qi.quote_vers_stop >= q.quote_vers";
}
