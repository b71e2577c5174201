// Stand-in for Mapsui's styles (a map renderer is not rebuilt here): plain values that the
// stand-in map keeps and draws nothing with.
namespace Mapsui.Styles
{
    public interface IStyle;

    public class Color(int r, int g, int b, int a = 255)
    {
        public Color(Color color) : this(color.R, color.G, color.B, color.A) { }

        public int R { get; } = r;
        public int G { get; } = g;
        public int B { get; } = b;
        public int A { get; } = a;

        public static Color Transparent { get; } = new(255, 255, 255, 0);
        public static Color White { get; } = new(255, 255, 255);
        public static Color Black { get; } = new(0, 0, 0);
        public static Color Red { get; } = new(255, 0, 0);
        public static Color Blue { get; } = new(0, 0, 255);
        public static Color DarkBlue { get; } = new(0, 0, 139);
        public static Color Lime { get; } = new(0, 255, 0);
        public static Color LightGreen { get; } = new(144, 238, 144);
    }

    public class Brush(Color color)
    {
        public Color Color { get; set; } = color;
    }

    public record Offset(double X, double Y);

    public class Font
    {
        public double Size { get; set; } = 10;
        public bool Bold { get; set; }
    }

    public enum SymbolType
    {
        Ellipse,
        Rectangle
    }

    public class SymbolStyle : IStyle
    {
        public SymbolType SymbolType { get; set; }
        public double SymbolScale { get; set; } = 1;
        public double SymbolRotation { get; set; }
        public Brush? Fill { get; set; }
    }

    public class LabelStyle : IStyle
    {
        public enum HorizontalAlignmentEnum
        {
            Left,
            Center,
            Right
        }

        public string? Text { get; set; }
        public Offset Offset { get; set; } = new(0, 0);
        public HorizontalAlignmentEnum HorizontalAlignment { get; set; } = HorizontalAlignmentEnum.Center;
        public Color ForeColor { get; set; } = Color.Black;
        public Brush? BackColor { get; set; }
        public Font Font { get; set; } = new();
        public bool CollisionDetection { get; set; }
    }
}
