using System.Collections.Generic;
using ObmeLor.Integration.Quaravel;

namespace PrivaTor.Integrations.V6;

/// <summary>
/// Each distinct height, width and cost gives its own line with the fill counts summed. Treatment
/// and Location come back blank from the query.
/// </summary>
public class V6Glass : V6BOMItem, IQuaravelGlass
{
    public string Group { get; set; } = "";
    public string Supplier { get; set; } = "";
    public string Treatment { get; set; } = "";
    public double Height { get; set; }
    public double Width { get; set; }
    public string Location { get; set; } = "";

    /// <summary>
    /// Height and Width must come back from the query too, since each size is a separate line.
    /// </summary>
    public override void ValidateQuery(string sql, List<string> errors)
    {
        base.ValidateQuery(sql, errors);
        ValidateField(sql, "Height", errors);
        ValidateField(sql, "Width", errors);
    }

    /// <summary>
    /// One line per fill size; the "1=1" is swapped for the quote or item filter.
    /// </summary>
    public static string SQL = @"
select
    f.FILL_CODE as Code,
    f.DESCR as Description,
    '' as Treatment,
    bf.FILL_HEIGHT as Height,
    bf.FILL_WIDTH as Width,
    '' as Location,
    sum(bf.FILL_COUNT) as Quantity,
    bf.COST as Cost 
from
    bom_fill bf
join
    fill f on bf.FILL_LIB_ID = f.FILL_LIB_ID and bf.FILL_ID = f.FILL_ID
join
    quote_item qi on bf.QUOTE_ITEM_ID = qi.QUOTE_ITEM_ID
join
    quote q on qi.QUOTE_ID = q.QUOTE_ID
where
    1=1
and
    qi.quote_vers_start <= q.quote_vers and qi.quote_vers_stop >= q.quote_vers
group by
    f.FILL_CODE, f.DESCR, bf.FILL_HEIGHT, bf.FILL_WIDTH, bf.COST
";
}
