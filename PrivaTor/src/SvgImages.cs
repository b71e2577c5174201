/*
 * Loads SVG files from the application's resources into frozen WPF images. Each image is built
 * once, on first access, and then shared. SvgImage reads the resource stream, converts it with
 * SharpVectors using one set of drawing settings, and freezes the result so it can be used across
 * threads.
 */
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace PrivaTor
{
    public static class SvgImages
    {
        private static readonly WpfDrawingSettings _drawingSettings = new()
        {
            IncludeRuntime = true,
            TextAsGeometry = false
        };

        private static ImageSource SvgImage(string filename)
        {
            // Throws when the relative resource URI does not resolve, naming the file that was
            // requested.
            var stream = (
                Application.GetResourceStream(new Uri(filename, UriKind.Relative))
                ?? throw new InvalidOperationException("SVG resource not found: " + filename)
            ).Stream;

            using (stream)
            {
                var image = new DrawingImage(new FileSvgReader(_drawingSettings).Read(stream));
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Lazy defers parsing until the property is first read and then caches the image; its
        /// default mode is thread-safe.
        /// </summary>
        private static readonly Lazy<ImageSource> _appicon = new(() => SvgImage("/Resources/appicon.svg"));

        private static readonly Lazy<ImageSource> _techlibrary = new(() => SvgImage("/Resources/techlibrary.svg"));

        public static ImageSource appicon => _appicon.Value;

        public static ImageSource techlibrary => _techlibrary.Value;
    }
}
