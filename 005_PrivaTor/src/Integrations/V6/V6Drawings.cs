using System;

namespace PrivaTor.Integrations.V6;

/// <summary>
/// The drawing set of one quote item, as the file V6 stores for it.
/// </summary>
public class V6Drawings
{
    public byte[] BinaryData { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// The "1=1" is swapped for the quote item filter.
    /// </summary>
    public static string SQL = @"
select
    d.DRAWING_DATA as BinaryData 
from
    quote_item_drawing d
join
    quote_item qi on d.QUOTE_ITEM_ID = qi.QUOTE_ITEM_ID
where
    1=1
";
}
