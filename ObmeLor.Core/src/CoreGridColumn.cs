/*
 * Holds one grid column's settings: the property it shows, plus its width, alignment, format,
 * editor and caption. The values are set at construction and can be changed later through the
 * setters.
 */
namespace ObmeLor.Core;

public class CoreGridColumn
{
    public IProperty Property { get; set; }
    public int Width { get; set; }
    public Alignment Alignment { get; set; }
    public string? Format { get; set; }
    public BaseEditor Editor { get; set; }
    public string Caption { get; set; }

    public CoreGridColumn(IProperty property, int width, Alignment alignment, string? format, BaseEditor editor,
        string caption)
    {
        Property = property;
        Width = width;
        Alignment = alignment;
        Format = format;
        Editor = editor;
        Caption = caption;
    }
}
