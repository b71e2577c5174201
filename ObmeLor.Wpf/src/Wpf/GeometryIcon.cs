using System.Windows.Markup;

namespace ObmeLor.WPF;

/// <summary>
/// An icon held as path data in a resource dictionary; the content of the element is the data.
/// </summary>
[ContentProperty(nameof(Data))]
public class GeometryIcon
{
    public string Data { get; set; } = "";
}
