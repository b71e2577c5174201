// Stands in for netDxf (not served): vectors and AutoCAD colour indexes.
using System.Drawing;

namespace netDxf;

public struct Vector2(double x, double y)
{
    public double X { get; set; } = x;
    public double Y { get; set; } = y;
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
}

public struct Vector3(double x, double y, double z)
{
    public double X { get; set; } = x;
    public double Y { get; set; } = y;
    public double Z { get; set; } = z;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
}

/// <summary>An AutoCAD colour index: 0 is by block, 256 by layer.</summary>
public class AciColor(short index)
{
    /// <summary>
    /// Any short is accepted here, while netDxf throws for an index outside 0 to 256.
    /// </summary>
    public short Index { get; } = index;
    public bool IsByBlock => Index == 0;
    public bool IsByLayer => Index == 256;

    private static readonly Color[] Basic =
        [Color.Black, Color.Red, Color.Yellow, Color.Lime, Color.Cyan, Color.Blue, Color.Magenta, Color.White, Color.FromArgb(65, 65, 65), Color.FromArgb(128, 128, 128)];

    /// <summary>1-9 are the basic colours, 10-249 step the hue by 15° per ten with five shades, 250-255 are greys.</summary>
    public Color ToColor()
    {
        var i = Math.Abs((int)Index);
        if (i < 10) return Basic[i];
        if (i >= 250)
        {
            var grey = (int)(51 + (i - 250) * 40.8);
            return Color.FromArgb(grey, grey, grey);
        }
        double hue = (i / 10 - 1) * 15.0, value = new[] { 1.0, 0.8, 0.6, 0.5, 0.3 }[i % 10 / 2], saturation = i % 2 == 0 ? 1.0 : 0.5;
        double Channel(double n)
        {
            var k = (n + hue / 60) % 6;
            return value - value * saturation * Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1));
        }
        return Color.FromArgb((int)(Channel(5) * 255), (int)(Channel(3) * 255), (int)(Channel(1) * 255));
    }
}
