/*
 * Decodes image bytes into an Avalonia Bitmap, and returns null for null or empty input. If
 * decoding fails, the exception is logged through PlatformTools and the result is null. When
 * Transparent is set, the bytes first go through SkiaSharp so that the background colour can be
 * keyed out.
 */
using System;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ObmeLor.Avalonia.Platform;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace ObmeLor.Avalonia.Converters;

public class ByteArrayToImageSourceConverter : AbstractConverter<byte[],IImage>
{
    public static ByteArrayToImageSourceConverter Instance { get; } = new ByteArrayToImageSourceConverter();

    public bool Transparent {get;set;} = false;
    
    public IImage Convert(byte[] value)
    {
        Bitmap bitmap = null;
        if (value != null && value.Any())
        {
            // If SkiaSharp cannot decode the bytes, they pass on unchanged to the Avalonia decode.
            if (Transparent && SkiaSharp.SKBitmap.Decode(value) is SkiaSharp.SKBitmap skbitmap)
            {
                // The top-left pixel sets the key colour. Every pixel that exactly matches it
                // becomes fully transparent, so a white corner clears all white pixels in the
                // image.
                var transparentColor = skbitmap.GetPixel(0, 0);
                skbitmap.Pixels = skbitmap.Pixels.Select(x => object.Equals(x, transparentColor) ? SKColors.Transparent : x).ToArray();
                // The result is re-encoded as PNG so that the new alpha values survive into the
                // Bitmap decode.
                value = SkiaSharp.SKImage.FromPixels(skbitmap.PeekPixels()).Encode(SKEncodedImageFormat.Png, 100).ToArray();
            }
            try
            {
                using var memoryStream = new MemoryStream(value);
                bitmap = new global::Avalonia.Media.Imaging.Bitmap(memoryStream);
            }
            catch ( Exception e )
            {
                PlatformTools.Logger.LogExceptionMessage(e,"");
                return null;
            }
        }
        return bitmap;
    }

    /// <summary>
    /// The binding parameter is ignored.
    /// </summary>
    protected override IImage Convert(byte[] value, object parameter = null)
    {
        return Convert(value);
    }
}
