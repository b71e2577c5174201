/*
 * Font settings for either workbook format, with a read-only colour and underline expressed as the
 * library's own UnderlineType values.
 */
using System.Drawing;

namespace ObmeLor.Scripting;

public enum UnderlineType
{
    None,
    Single,
    Double,
    SingleAccounting,
    DoubleAccounting
}

public interface IFont
{
    bool Bold { get; set; }
    bool Italic { get; set; }
    UnderlineType Underline { get; set; }
    double FontSize { get; set; }
    
    Color Colour { get; }
}
