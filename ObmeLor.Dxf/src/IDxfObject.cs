using System.Drawing;

namespace ObmeLor.Dxf;

/// <summary>
/// Every drawable entity wrapper implements both drawing and bounds so a drawing can be rendered
/// and framed the same way.
/// </summary>
internal interface IDxfObject
{
    // To whatever the graphics interface is, draw and transform coordinates
    void Draw(DrawData data);

    // Get the XY bounds of the object
    RectangleF? GetBounds(TransformData data);
}
