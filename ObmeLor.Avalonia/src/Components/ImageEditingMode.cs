/*
 * Modes of the image editor: select plus five shape or annotation tools.
 */
namespace ObmeLor.Avalonia.Components;

public enum ImageEditingMode
{
    Select,
    Polyline,
    Rectangle,
    Ellipse,
    Text,
    Dimension,
}
