using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace ObmeLor.Avalonia;

public static class ImageUtils
{
    /// <summary>
    /// Returns null for null or empty input, and for bytes that are not an image.
    /// </summary>
    public static Bitmap? ImageFromBytes(byte[]? value, bool transparent = true)
    {
        Bitmap? result = null;
        
        if (value != null && value.Any())
        {
            if (transparent && SKBitmap.Decode(value) is { } tmpImage)
            {
                // The top-left pixel's color is treated as the background, and every pixel of
                // exactly that color is made fully transparent before re-encoding as PNG.
                var transparentColor = tmpImage.GetPixel(0, 0);
                var newPixels = tmpImage.Pixels.Select(x => object.Equals(x, transparentColor) ? SKColors.Transparent : x);
                tmpImage.Pixels = newPixels.ToArray();
                var skimage = SKImage.FromPixels(tmpImage.PeekPixels());
                 var newdata = skimage.Encode(SKEncodedImageFormat.Png, 100);
                value = newdata.ToArray();
            }
            using var imagestream = new MemoryStream(value);
            try
            {
                result = new Bitmap(imagestream);
            }
            catch
            {
                // Bytes that are not an image give null, as for empty input.
            }
        }

        return result;
    }
}
