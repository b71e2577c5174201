/*
 * A finish style read from a quote's bill-of-materials pieces. Cost and StyleType come back as the
 * constants 0.00 and 0.
 */
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.Integration.V6;
using ObmeLor.Integration.Quaravel;

namespace PrivaTor.Integrations.V6;

public class V6Style : V6Object, IV6Style, IQuaravelStyle
{
    public string Code { get; set; }
    public string Description { get; set; }
    public double Cost { get; set; }

    public QuaravelStyleType StyleType { get; }

    /// <summary>
    /// Only Code and Description are required. The bracketed aliases in SQL match ValidateField's "
    /// as [Field]" form.
    /// </summary>
    public override void ValidateQuery(string sql, List<string> errors)
    {
        ValidateField(sql, "Code", errors);
        ValidateField(sql, "Description", errors); 
    }

    /// <summary>
    /// The version test keeps only items whose start-to-stop version range includes the quote's own
    /// version.
    /// </summary>
    public static string SQL = @"
select distinct 
    fc.FINCOL_CODE as [Code], 
    fc.DESCR as [Description], 
    0.00 as [Cost],
    0 as [StyleType]
from 
    bom_piece bp 
join 
    fincol fc on bp.FINCOL_LIB_ID = fc.FINCOL_LIB_ID and bp.FINCOL_ID = fc.FINCOL_ID 
join 
    quote_item qi on bp.QUOTE_ITEM_ID = qi.QUOTE_ITEM_ID 
join 
    quote q on qi.QUOTE_ID = q.QUOTE_ID
where 
    1=1 
and 
    qi.quote_vers_start <= q.quote_vers and qi.quote_vers_stop >= q.quote_vers
and 
    bp.QUOTE_ITEM_ID is not null";
}
