// Stand-in for SharpVectors (SharpVectors.Wpf, not served): reads an SVG into a WPF drawing. Svg parses and rasterises the SVG; the drawing holds that bitmap, not vector shapes.
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Svg;

namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
        public bool IncludeRuntime { get; set; }
        public bool TextAsGeometry { get; set; }
    }
}

namespace SharpVectors.Converters
{
    using SharpVectors.Renderers.Wpf;

    internal static class SvgRaster
    {
        /// <summary>Renders the SVG to a PNG at no less than 64 pixels on its shorter side, and gives the drawing of that image at the SVG's own size.</summary>
        public static DrawingGroup Render(Stream svg, Stream png)
        {
            var document = SvgDocument.Open<SvgDocument>(svg);
            var size = document.GetDimensions();
            var scale = Math.Max(1, 64 / Math.Max(1, Math.Min(size.Width, size.Height)));
            using var bitmap = document.Draw((int)Math.Ceiling(size.Width * scale), (int)Math.Ceiling(size.Height * scale));
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            png.Position = 0;
            var image = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var drawing = new DrawingGroup();
            drawing.Children.Add(new ImageDrawing(image, new Rect(0, 0, size.Width, size.Height)));
            drawing.Freeze();
            return drawing;
        }
    }

    public class FileSvgReader
    {
        public FileSvgReader(WpfDrawingSettings settings, bool isEmbedded = false) { Settings = settings; }
        public WpfDrawingSettings Settings { get; }
        public DrawingGroup? Drawing { get; private set; }

        public DrawingGroup Read(Stream svgStream)
        {
            using var png = new MemoryStream();
            return Drawing = SvgRaster.Render(svgStream, png);
        }
    }

    public class StreamSvgConverter
    {
        public StreamSvgConverter(WpfDrawingSettings settings) { Settings = settings; }
        public WpfDrawingSettings Settings { get; }
        public DrawingGroup? Drawing { get; private set; }

        /// <summary>Writes the SVG as a PNG to the output; false when the SVG cannot be read.</summary>
        public bool Convert(Stream svgStream, Stream outputStream)
        {
            try
            {
                using var png = new MemoryStream();
                Drawing = SvgRaster.Render(svgStream, png);
                png.Position = 0;
                png.CopyTo(outputStream);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
