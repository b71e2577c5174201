/*
 * Pairs horizontal alignment with vertical line alignment for text drawing.
 */
namespace ObmeLor.Dxf;

public class TextFormat
{
    public TextAlignment Alignment { get; set; }
    public TextLineAlignment LineAlignment { get; set; }
}
