using System;

namespace PrivaTor.Integrations.V6;

/// <summary>
/// The drawing set of one quote item, as the file V6 stores for it.
/// </summary>
public class V6Drawings
{
    public byte[] BinaryData { get; set; } = Array.Empty<byte>();

    /// <summary>One named drawing of the set.</summary>
    public record Drawing(string Name, byte[]? Data);

    /// <summary>
    /// The drawings of the set with the given names. The set's binary layout belongs to the V6
    /// estimating program, which these machines lack (its COM library is a plain stand-in in
    /// stubs/Interop.V6), so no drawing is decoded from it here.
    /// </summary>
    public IEnumerable<Drawing> DecodeDrawings(string[] names) => Array.Empty<Drawing>();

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
