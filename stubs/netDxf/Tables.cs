// Stands in for netDxf (not served): the layer, linetype and text style tables.
namespace netDxf.Tables;

public class Layer(string name)
{
    public string Name { get; } = name;
    public AciColor Color { get; set; } = new AciColor(7);
    public string LinetypeName { get; set; } = "Continuous";
}

public enum FontStyle
{
    Regular,
    Bold,
    Italic
}

public class TextStyle(string name)
{
    public string Name { get; } = name;
    public string FontFamilyName { get; set; } = "";
    public FontStyle FontStyle { get; set; } = FontStyle.Regular;
}

public abstract class LinetypeSegment
{
}

/// <summary>A dash (positive length), dot (zero) or gap (negative).</summary>
public class LinetypeSimpleSegment(double length) : LinetypeSegment
{
    public double Length { get; } = length;
}

public class Linetype(string name)
{
    public string Name { get; } = name;
    public List<LinetypeSegment> Segments { get; } = [];
}
