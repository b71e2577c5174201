/*
 * Converts images between GDI+ bitmaps and WPF image sources, and offers bitmap edits, colour
 * maths and parsing, image-type detection from header bytes, PDF creation and rendering, and SVG
 * loading. Most conversions pass data through an in-memory encoded stream (PNG or BMP) or through
 * raw pixel copies. Streams used by BitmapImage are read eagerly with OnLoad caching so they can
 * be disposed at once. PDF helpers share PDFToBitmapArray, which turns every page into a GDI+
 * bitmap; the render methods then re-encode those pages or wrap them as frozen WPF sources. SVG
 * helpers first copy a WPF resource into a MemoryStream with LoadResourceToMemoryStream and then
 * convert it.
 */
namespace ObmeLor.WPF;

using System;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Resources;
using ColorHelper;
using ObmeLor.Core;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.PdfToImageConverter;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

using SysDrawing    = System.Drawing;
using SysDrawImage2 = System.Drawing.Imaging;
using SysDrawText   = System.Drawing.Text;
using SysMath       = System.Math;
using SysWindows    = System.Windows;
using SysWinForms   = System.Windows.Forms;

/// <summary>
/// Stateless extension and helper methods. The only shared data is the read-only signature table
/// used for image-type detection.
/// </summary>
public static class ImageUtils
{
    /// <summary>
    /// Frees a GDI object handle. RenderPDFToImageSources needs it because each GetHbitmap call
    /// creates a new handle that the managed Bitmap does not release.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// Scales a size uniformly to fit inside maxWidth by maxHeight. Unless enlarge is set, the
    /// limits are first capped to the source size, so a small image keeps a ratio of 1 and is never
    /// enlarged. Example: 200x100 with limits 50x50 gives limits 50 and 50, ratios 0.25 and 0.5, so
    /// the smaller ratio 0.25 gives 50x25.
    /// </summary>
    public static SysDrawing.Size Adjust(this SysDrawing.Size src, double maxWidth, double maxHeight, bool enlarge = false)
    {
        maxWidth  = enlarge ? maxWidth : SysMath.Min(maxWidth, src.Width);
        maxHeight = enlarge ? maxHeight : SysMath.Min(maxHeight, src.Height);

        // Decimal keeps the ratio exact before rounding. Math.Round on decimal rounds halves to
        // even. A zero source width or height divides by zero here.
        Decimal rnd     = SysMath.Min(((Decimal)maxWidth / (Decimal)src.Width), ((Decimal)maxHeight / (Decimal)src.Height));
        return new SysDrawing.Size((Int32)SysMath.Round((Decimal)src.Width * rnd), (Int32)SysMath.Round((Decimal)src.Height * rnd));
    }

    /// <summary>
    /// Returns a new grayscale bitmap and leaves the source untouched. The caller owns both
    /// bitmaps.
    /// </summary>
    public static SysDrawing.Bitmap AsGrayScale(this SysDrawing.Bitmap source)
    {
        SysDrawing.Bitmap bm = new SysDrawing.Bitmap(source.Width, source.Height);        //Make a bitmap the same size as the original

        using (SysDrawing.Graphics gr = SysDrawing.Graphics.FromImage(bm))
        {
            // Each input row R, G and B feeds all three outputs with the same weight, so every
            // output channel equals 0.3R + 0.59G + 0.11B. Pure red becomes gray 0.3. The alpha row
            // passes alpha through unchanged.
            SysDrawImage2.ColorMatrix cm  = new SysDrawImage2.ColorMatrix(new[]
                                                                          {
                                                                              new[] { 0.3f, 0.3f, 0.3f, 0.0f, 0.0f },
                                                                              new[] { 0.59f, 0.59f, 0.59f, 0.0f, 0.0f },
                                                                              new[] { 0.11f, 0.11f, 0.11f, 0.0f, 0.0f },
                                                                              new[] { 0.00f, 0.00f, 0.00f, 1.0f, 0.0f },
                                                                              new[] { 0.00f, 0.00f, 0.00f, 0.0f, 1.0f }
                                                                          });
            SysDrawImage2.ImageAttributes  att = new SysDrawImage2.ImageAttributes();
            att.SetColorMatrix(cm);

            gr.DrawImage(source, new SysDrawing.Rectangle(0, 0, source.Width, source.Height), 0, 0, source.Width, source.Height, SysDrawing.GraphicsUnit.Pixel,
                         att);
        }
        return bm;
    }


    /// <summary>
    ///     Convert Bitmap to BitmapImage for display in UI
    /// </summary>
    public static BitmapImage AsBitmapImage(this SysDrawing.Bitmap src, Int32 height, Int32 width, Boolean transparent = true)
    {
        // Height comes before width in the parameters. The resized copy is then made transparent
        // using its top-left pixel when transparent is true.
        return new SysDrawing.Bitmap(src, new SysDrawing.Size(width, height)).AsBitmapImage(transparent);
    }

    /// <summary>
    ///     Convert Bitmap to BitmapImage for display in UI
    /// </summary>
    public static BitmapImage AsBitmapImage(this SysDrawing.Bitmap src, SysDrawing.Color transparent)
    {
        // Changes src in place: every pixel of this exact colour becomes fully transparent before
        // conversion. The corner-pixel keying is skipped by passing false.
        src.MakeTransparent(transparent);
        return src.AsBitmapImage(false);
    }

    /// <summary>
    /// Remaps one exact colour to another by drawing the image onto itself, and returns the same
    /// instance it was given. Near-matching colours are left as they are.
    /// </summary>
    public static SysDrawing.Bitmap ChangeColor(this SysDrawing.Bitmap image, SysDrawing.Color fromColor, SysDrawing.Color toColor)
    {
        var imageAttributes = new SysDrawImage2.ImageAttributes();
        imageAttributes.SetRemapTable(new[] { new SysDrawImage2.ColorMap { OldColor = fromColor, NewColor = toColor }}, SysDrawImage2.ColorAdjustType.Bitmap);

        using (var graphics = SysDrawing.Graphics.FromImage(image))
            graphics.DrawImage(image, new SysDrawing.Rectangle(SysDrawing.Point.Empty, image.Size), 0, 0, image.Width, image.Height, SysDrawing.GraphicsUnit.Pixel,
                               imageAttributes);

        return image;
    }

    /// <summary>
    /// Works only on a clone, so the caller's source is never touched. Clone gives a modifiable
    /// copy even of a frozen source, which is what allows the opacity to be set.
    /// </summary>
    public static ImageSource Fade(this ImageSource source, Single opacity)
    {
        ImageSource source2 = source.Clone();
        // Only a DrawingImage whose Drawing is a DrawingGroup is faded. Any other source comes
        // back as an unfaded clone.
        if (source2 is DrawingImage di)
        {
            if (di.Drawing is DrawingGroup dg)
                dg.Opacity = opacity;

        }
        return source2;
    }

    /// <summary>
    /// Returns a new bitmap whose alpha is multiplied by opacity.
    /// </summary>
    public static SysDrawing.Bitmap Fade(this SysDrawing.Bitmap source, Single opacity)
    {
        SysDrawing.Bitmap bm = new SysDrawing.Bitmap(source.Width, source.Height);        //Make a bitmap the same size as the original

        using (SysDrawing.Graphics gr = SysDrawing.Graphics.FromImage(bm))
        {
            // Below full opacity the canvas is cleared to white first, so the faded pixels blend
            // toward white instead of staying see-through. With opacity 0.4 an opaque pixel gets
            // alpha 102 and is drawn over white.
            if (opacity < 1.0)
                gr.Clear(SysDrawing.Color.White);
            // A default ColorMatrix is the identity, so setting only Matrix33 scales the alpha
            // channel and leaves RGB as it is.
            SysDrawImage2.ColorMatrix    cm  = new SysDrawImage2.ColorMatrix { Matrix33 = opacity };
            SysDrawImage2.ImageAttributes att = new SysDrawImage2.ImageAttributes();
            att.SetColorMatrix(cm, SysDrawImage2.ColorMatrixFlag.Default, SysDrawImage2.ColorAdjustType.Bitmap);

            gr.DrawImage(source, new SysDrawing.Rectangle(0, 0, source.Width, source.Height), 0, 0, source.Width, source.Height, SysDrawing.GraphicsUnit.Pixel,
                         att);
        }

        return bm;
    }

    /// <summary>
    ///     Convert Bitmap to BitmapImage for display in UI with a new colour
    ///     (where the provided colour present in the raw image is replaced by the
    ///     new colour specified)
    /// </summary>
    public static BitmapImage AsBitmapImage(this SysDrawing.Bitmap src, SysDrawing.Color replace, SysDrawing.Color with)
    {
        // ChangeColor edits src in place before conversion. The corner-pixel transparency is
        // turned off so that it does not interfere with the colour swap.
        return src.ChangeColor(replace, with).AsBitmapImage(false);
    }

    public static SysDrawing.Bitmap AsBitmap(this BitmapImage bitmapImage)
    {
        // Round-trips through a BMP encoding, so alpha is handled as the BMP encoder and GDI+
        // decoder allow.
        using (MemoryStream outStream = new MemoryStream())
        {
            var enc = new BmpBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bitmapImage));
            enc.Save(outStream);
            SysDrawing.Bitmap bitmap = new SysDrawing.Bitmap(outStream);
            // A GDI+ bitmap loaded from a stream needs that stream for its lifetime. Copying it
            // detaches the result from outStream, which is disposed when the using block ends.
            return new SysDrawing.Bitmap(bitmap);
        }
    }
    
    /// <summary>
    /// The source is converted to 32-bit BGRA first, so its pixels match the 32 bpp ARGB bitmap
    /// they are wrapped in, whatever the source format.
    /// </summary>
    public static SysDrawing.Bitmap AsBitmap(this BitmapSource source)
    {
        // After conversion every pixel is 4 bytes, which matches the Format32bppArgb layout in
        // memory, whatever the original format was.
        source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int    width      = source.PixelWidth;
        int    height     = source.PixelHeight;
        // For Bgra32 this is width times 4 bytes, for example 40 bytes per row for a 10-pixel-wide
        // image, so the buffer is 40 times height bytes.
        int    stride     = (int)width * ((source.Format.BitsPerPixel + 7) / 8);
        IntPtr ptr        = IntPtr.Zero;
        
        try
        {
            ptr = Marshal.AllocHGlobal(height * stride);
            source.CopyPixels(new Int32Rect(0, 0, width, height), ptr, height * stride, stride);
            // This bitmap only wraps the unmanaged buffer. The copy made next owns its pixels,
            // which is why freeing ptr in finally is allowed.
            using var btm = new SysDrawing.Bitmap(width, height, stride, SysDrawImage2.PixelFormat.Format32bppArgb, ptr);
            return new SysDrawing.Bitmap(btm);
        }
        finally
        {
            if (ptr != IntPtr.Zero)
                Marshal.FreeHGlobal(ptr);
        }
    }
    
    /// <summary>
    /// Copies the source pixels directly into a premultiplied 32 bpp bitmap with no format
    /// conversion. The source should already be premultiplied BGRA with 4 bytes per pixel for the
    /// bytes to mean the same thing.
    /// </summary>
    public static SysDrawing.Bitmap AsPremultipliedBitmap(this BitmapSource source)
    {
        var bitmap   = new SysDrawing.Bitmap(source.PixelWidth, source.PixelHeight, SysDrawImage2.PixelFormat.Format32bppPArgb);
        var data     = bitmap.LockBits(new SysDrawing.Rectangle(SysDrawing.Point.Empty, bitmap.Size), SysDrawImage2.ImageLockMode.WriteOnly,
                                       SysDrawImage2.PixelFormat.Format32bppPArgb);
        // Int32Rect.Empty copies the whole source. The destination stride comes from the locked
        // bitmap, so any row padding GDI+ adds is kept.
        source.CopyPixels(Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
        bitmap.UnlockBits(data);
        return bitmap;
    }

    /// <summary>
    /// Invalid base64 makes Convert.FromBase64String throw a FormatException. Empty input ends up
    /// as a null result.
    /// </summary>
    public static BitmapImage BitmapImageFromBase64(string base64)
    {
        return BitmapImageFromBytes(Convert.FromBase64String(base64));
    }

    public static BitmapImage BitmapImageFromBytes(byte[]? data)
    {
        // Null or empty data returns null instead of an image.
        if (data == null || !data.Any())
            return null;

        BitmapImage image = new BitmapImage();
        using (var stream = new MemoryStream(data))
        {
            image.BeginInit();
            image.StreamSource = stream;
            // OnLoad decodes the whole stream during EndInit, which lets the using block dispose
            // the stream straight after.
            image.CacheOption  = BitmapCacheOption.OnLoad;
            image.EndInit();
        }

        return image;
    }

    /// <summary>
    /// The caller keeps ownership of data. With OnLoad it is fully read during EndInit, and its
    /// position is not reset here.
    /// </summary>
    public static BitmapImage BitmapImageFromStream(Stream data)
    {
        BitmapImage image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = data;
        image.CacheOption  = BitmapCacheOption.OnLoad;
        image.EndInit();

        return image;
    }

    /// <summary>
    /// When transparent is true the top-left pixel is treated as the background colour. It is keyed
    /// out only if it is fully opaque, so images with a transparent corner are left alone. This
    /// changes src in place.
    /// </summary>
    public static BitmapImage AsBitmapImage(this SysDrawing.Bitmap src, Boolean transparent = true)
    {
        if (transparent)
        {
            var color = src.GetPixel(0, 0);
            if (color.A == 255)
                src.MakeTransparent(color);
        }
        var image   = new BitmapImage();

        using (var memory = new MemoryStream())
        {
            // PNG keeps the alpha channel. The position is rewound so the decoder reads from the
            // start.
            src.Save(memory, SysDrawImage2.ImageFormat.Png);
            memory.Position = 0;
            image.BeginInit();
            image.StreamSource = memory;
            image.CacheOption  = BitmapCacheOption.OnLoad;
            image.EndInit();
        }

        return image;
    }

    /// <summary>
    /// Renders a metafile to a bitmap, then scales it uniformly to fit width by height, centred on
    /// a background fill.
    /// </summary>
    public static BitmapSource AsBitmapSource(this Metafile metafile, int width, int height, SysDrawing.Color background)
    {
        SysDrawing.Bitmap bmp = new SysDrawing.Bitmap(metafile.Width, metafile.Height);
        bmp.SetResolution(metafile.HorizontalResolution, metafile.VerticalResolution);
        using (SysDrawing.Graphics g = SysDrawing.Graphics.FromImage(bmp))
            g.DrawImage(metafile, 0, 0, metafile.Width, metafile.Height);

        // Example: a 400x200 metafile into a 100x100 target gives scale min(0.25, 0.5) = 0.25. The
        // drawn size is 100x50, offsetX is 0 and offsetY is 25, so it is letterboxed vertically.
        float scaleFactor = SysMath.Min((float)width / (float)metafile.Width, (float)height / (float)metafile.Height);
        float targetWidth = (float)bmp.Width * scaleFactor;
        float targetHeight = (float)bmp.Height * scaleFactor;
        float offsetX = (width - targetWidth) / 2;
        float offsetY = (height - targetHeight) / 2;

        // Create final bitmap at right size 
        using (SysDrawing.Bitmap finalbimp = new SysDrawing.Bitmap(width, height))
        {
            // Set resolution to avoid issues with conversion work
            finalbimp.SetResolution(metafile.HorizontalResolution, metafile.VerticalResolution);

            // Draw bitmap into 
            using (SysDrawing.Graphics graph = SysDrawing.Graphics.FromImage(finalbimp))
            {
                // Quality settings
                graph.InterpolationMode = SysDrawing.Drawing2D.InterpolationMode.High;
                graph.CompositingQuality = SysDrawing.Drawing2D.CompositingQuality.HighQuality;
                graph.SmoothingMode = SysDrawing.Drawing2D.SmoothingMode.AntiAlias;
                // Filling the whole target first paints the bars left around the scaled image.
                var rect = new SysDrawing.RectangleF(0,0, width, height);
                graph.FillRectangle(new SysDrawing.SolidBrush(background), rect);
                // Draw bitmap
                graph.DrawImage(bmp, offsetX, offsetY, targetWidth, targetHeight);
            }

            // Return bitmapsource
            return Imaging.CreateBitmapSourceFromHBitmap(finalbimp.GetHbitmap(), IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
    }

    /// <summary>
    ///     Converts a <see cref="System.Windows.Media.Imaging.BitmapSource" /> to a <see cref="System.Drawing.Bitmap" />.
    /// </summary>
    /// <param name="source"></param>
    /// <returns></returns>
    public static SysDrawing.Bitmap BitmapSourceToBitmap(this BitmapSource source)
    {
        // A null source returns null instead of throwing.
        if (source == null)
        {
            return null;
        }

        // Maps the common WPF formats to GDI+ formats with the same byte layout. Every other
        // source format falls back to 32 bpp ARGB as the target layout.
        var pf = SysDrawImage2.PixelFormat.Format32bppArgb;
        if (source.Format == PixelFormats.Bgr24)
            pf = SysDrawImage2.PixelFormat.Format24bppRgb;
        else if (source.Format == PixelFormats.Pbgra32)
            pf = SysDrawImage2.PixelFormat.Format32bppPArgb;
        else if (source.Format == PixelFormats.Prgba64)
            pf = SysDrawImage2.PixelFormat.Format64bppPArgb;

        SysDrawing.Bitmap bmp    = new SysDrawing.Bitmap(source.PixelWidth, source.PixelHeight, pf);
        SysDrawImage2.BitmapData               data   = bmp.LockBits(new SysDrawing.Rectangle(SysDrawing.Point.Empty, bmp.Size), SysDrawImage2.ImageLockMode.WriteOnly, pf);
        // Raw bytes are copied with no conversion, so the result is only correct when the chosen
        // GDI+ format really matches the source's byte layout.
        source.CopyPixels(Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
        bmp.UnlockBits(data);
    
        return bmp;
    }

    /// <summary>
    /// Encodes to PNG so alpha survives. The result is frozen, which makes it usable from threads
    /// other than the one that created it.
    /// </summary>
    public static BitmapImage ToBitmapImage(this SysDrawing.Bitmap bitmap)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            bitmap.Save(memory, ImageFormat.Png);
            memory.Position = 0;

            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = memory;
            image.CacheOption  = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();

            return image;
        }
    }

    /// <summary>
    /// Returns null for null or empty data. Otherwise it gives a frozen image decoded from the
    /// bytes.
    /// </summary>
    public static BitmapImage? LoadImage(byte[]? imageData)
    {
        if (imageData is null || imageData.Length == 0) return null;
        var image = new BitmapImage();
        LoadImage(image, imageData);
        return image;
    }

    /// <summary>
    /// Uses CreateOptions PreservePixelFormat so the decoded image keeps the pixel format stored in
    /// the data. UriSource is cleared so the stream is the only source. OnLoad is needed because
    /// the stream is disposed before Freeze.
    /// </summary>
    private static void LoadImage(this BitmapImage image, byte[] imageData)
    {
        using (var mem = new MemoryStream(imageData))
        {
            mem.Position               = 0;
            image.BeginInit();
            image.CreateOptions        = BitmapCreateOptions.PreservePixelFormat;
            image.CacheOption          = BitmapCacheOption.OnLoad;
            image.UriSource            = null;
            image.StreamSource         = mem;
            image.EndInit();
        }
        image.Freeze();
    }

    /// <summary>
    ///     Merges all the provided images into one long image, starting at the far
    ///     left edge of the image space
    /// </summary>
    /// <param name="uris"></param>
    /// <param name="padding"></param>
    /// <returns></returns>
    public static SysDrawing.Bitmap MergeBitmaps(IEnumerable<string> uris, Int32 padding)
    {
        // Each string is loaded as a resource, rasterised from SVG and turned into a GDI+ bitmap.
        // The sequence is lazy, so this work is repeated every time the other overload enumerates
        // it.
        return MergeBitmaps(uris.Select(x => SvgToBitmapImage(x) as BitmapImage).Select(x => x.AsBitmap()), padding);
    }

    /// <summary>
    ///     Merges all the provided images into one long image, starting at the far
    ///     left edge of the image space
    /// </summary>
    /// <param name="bitmaps"></param>
    /// <param name="padding"></param>
    /// <returns></returns>
    public static SysDrawing.Bitmap MergeBitmaps(IEnumerable<SysDrawing.Bitmap> bitmaps, Int32 padding)
    {
        // The sequence is enumerated four times: Any, the two Aggregate passes and the drawing
        // loop. It has to yield the same bitmaps each time. An empty sequence returns null.
        if (!bitmaps.Any())
            return null;
        // Padding is added only between images. Widths 10, 20 and 30 with padding 5 total 10, then
        // 35, then 70.
        Int32 width  = bitmaps.Aggregate(0, (total, next) => total + next.Width + (total > 0 ? padding : 0));
        // The height is the tallest image. Shorter images are top-aligned and the space below them
        // stays transparent.
        Int32 height = bitmaps.Aggregate(0, (max, next) => SysMath.Max(next.Height, max));
        var   result = new SysDrawing.Bitmap(width, height);
        using (var g = SysDrawing.Graphics.FromImage(result))
        {
            g.Clear(SysDrawing.Color.Transparent);
            Int32 offset = 0;
            foreach (var bm in bitmaps)
            {
                g.DrawImage(bm, offset, 0);
                // Continuing the example, the images start at x = 0, 15 and 40, and the last one
                // ends exactly at the total width of 70.
                offset += bm.Width + padding;
            }
        }

        return result;
    }

    /// <summary>
    /// The encoder type T sets the byte format, for example a PNG or BMP encoder. The image becomes
    /// the single frame.
    /// </summary>
    public static Byte[] ToArray<T>(this BitmapImage image)
        where T : BitmapEncoder, new()
    {
        T bitmapEncoder = new T();
        bitmapEncoder.Frames.Add(BitmapFrame.Create(image));
        Byte[] bit = new Byte[0];
        using (MemoryStream ms = new MemoryStream())
        {
            bitmapEncoder.Save(ms);
            bit = ms.ToArray();
        }

        return bit;
    }

    /// <summary>
    /// Height is the first parameter. Setting both DecodePixelWidth and DecodePixelHeight stretches
    /// the image to exactly that size, without keeping the aspect ratio.
    /// </summary>
    public static BitmapImage Resize(this BitmapImage image, Int32 height, Int32 width)
    {
        // The stream is not disposed here. With CacheOption None the image may read from it after
        // EndInit, so it must stay alive with the image.
        MemoryStream ms = new MemoryStream(image.ToArray<BmpBitmapEncoder>());
        var          bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption          = BitmapCacheOption.None;
        bmp.CreateOptions        = BitmapCreateOptions.IgnoreColorProfile;
        bmp.DecodePixelWidth     = width;
        bmp.DecodePixelHeight    = height;
        bmp.StreamSource         = ms;
        bmp.Rotation             = Rotation.Rotate0;
        bmp.EndInit();
        return bmp;
    }

    /// <summary>
    /// Returns the same instance when the size already matches, so disposing the result can dispose
    /// the input. Otherwise it returns a resized copy.
    /// </summary>
    public static SysDrawing.Bitmap Resize(this SysDrawing.Bitmap bitmap, Int32 width, Int32 height)
    {
        if (width == bitmap.Width && height == bitmap.Height)
            return bitmap;
        return new SysDrawing.Bitmap(bitmap, new SysDrawing.Size(width, height));
    }

    /// <summary>
    /// Fits the image inside maxwidth by maxheight while keeping its aspect ratio, using the
    /// image's Width and Height. Example: 200 wide by 100 high with both limits 50 gives scales 0.5
    /// and 0.25. The smaller, 0.25, gives 50 by 25.
    /// </summary>
    public static BitmapImage Scale(this BitmapImage image, Int32 maxheight, Int32 maxwidth)
    {
        Single scaley  = ((Single)maxheight / (Single)image.Height);
        Single scalex  = ((Single)maxwidth / (Single)image.Width);
        Single scale   = SysMath.Min(scaley, scalex);
        Int32  newheight = (Int32)(image.Height * scale);
        Int32  newwidth = (Int32)(image.Width * scale);

        return image.Resize(newheight, newwidth);
    }

    /// <summary>
    /// Creates a solid-colour bitmap. A 1-pixel frame is drawn unless the frame colour is
    /// Transparent.
    /// </summary>
    public static SysDrawing.Bitmap BitmapFromColor(SysDrawing.Color color, Int32 width, Int32 height, SysDrawing.Color frame)
    {
        SysDrawing.Bitmap image    = new SysDrawing.Bitmap(width, height);
        SysDrawing.Graphics          graphics = SysDrawing.Graphics.FromImage(image);
        graphics.Clear(color);
        if (frame != SysDrawing.Color.Transparent)
        {
            // The rectangle is width-1 by height-1 because a 1-pixel pen draws on the right and
            // bottom edge lines too. The smaller size keeps the whole frame inside the bitmap.
            graphics.DrawRectangle(new SysDrawing.Pen(new SysDrawing.SolidBrush(frame), 1), new SysDrawing.Rectangle(0, 0, width - 1, height - 1));
        }

        return image;
    }

    /// <summary>
    /// Does the same as the System.Drawing overload for WPF colours, copying all four ARGB channels
    /// across.
    /// </summary>
    public static SysDrawing.Bitmap BitmapFromColor(System.Windows.Media.Color color, Int32 width, Int32 height, System.Windows.Media.Color frame)
    {
        SysDrawing.Bitmap       image    = new SysDrawing.Bitmap(width, height);
        SysDrawing.Graphics     graphics = SysDrawing.Graphics.FromImage(image);
        graphics.Clear(SysDrawing.Color.FromArgb(color.A, color.R, color.G, color.B));
        if (frame != System.Windows.Media.Colors.Transparent)
        {
            graphics.DrawRectangle(new SysDrawing.Pen(new SysDrawing.SolidBrush(SysDrawing.Color.FromArgb(frame.A, frame.R, frame.G, frame.B)), 1), new SysDrawing.Rectangle(0, 0, width - 1, height - 1));
        }

        return image;
    }


    /// <summary>
    /// Mixes the two colours linearly, with factor as the weight of color1 and 1 - factor as the
    /// weight of color2. Values outside 0 to 1 throw. Example: factor 0.25 with red channels 200
    /// and 100 gives 50 + 75 = 125. The byte casts truncate fractions.
    /// </summary>
    public static SysDrawing.Color MixColors(this SysDrawing.Color color1, Double factor, SysDrawing.Color color2)
    {
        if (factor < 0)
            throw new Exception($"Factor {factor} must be >= 0.");
        if (factor > 1)
            throw new Exception($"Factor {factor} must be <= 1.");
        if (factor == 0)
            return color2;
        if (factor == 1)
            return color1;
        var opac = 1 - factor;
        return SysDrawing.Color.FromArgb((byte)(color1.A * factor + color2.A * opac),
                                         (byte)(color1.R * factor + color2.R * opac),
                                         (byte)(color1.G * factor + color2.G * opac),
                                         (byte)(color1.B * factor + color2.B * opac));
    }

    /// <summary>
    /// Does the same as the System.Drawing overload for WPF colours, with the same range checks and
    /// truncation.
    /// </summary>
    public static System.Windows.Media.Color MixColors(this System.Windows.Media.Color color1, Double factor, System.Windows.Media.Color color2)
    {
        if (factor < 0)
            throw new Exception($"Factor {factor} must be >= 0.");
        if (factor > 1)
            throw new Exception($"Factor {factor} must be <= 1.");
        if (factor == 0)
            return color2;
        if (factor == 1)
            return color1;
        var opac = 1 - factor;
        return System.Windows.Media.Color.FromArgb((byte)(color1.A * factor + color2.A * opac),
                                                   (byte)(color1.R * factor + color2.R * opac),
                                                   (byte)(color1.G * factor + color2.G * opac),
                                                   (byte)(color1.B * factor + color2.B * opac));
    }

    /// <summary>
    /// Always writes 8 uppercase hex digits in AARRGGBB order, a form that StringToColor's 8-digit
    /// branch reads back.
    /// </summary>
    public static String ColorToString(this SysDrawing.Color color)
    {
        return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
    }

    /// <summary>
    /// Every '#' is removed. Six hex digits are read as opaque RRGGBB, so "#FF8000" gives A 255, R
    /// 255, G 128 and B 0. Eight digits are read as AARRGGBB. Null, empty or any other length gives
    /// Transparent, and non-hex digits make Byte.Parse throw.
    /// </summary>
    public static SysDrawing.Color StringToColor(String? colorcode)
    {
        SysDrawing.Color color = SysDrawing.Color.Transparent;

        if (!String.IsNullOrEmpty(colorcode))
        {
            var code = colorcode.Replace("#", "");
            if (code.Length == 6)
            {
                color = SysDrawing.Color.FromArgb(255,
                                                  Byte.Parse(code.Substring(0, 2), NumberStyles.HexNumber),
                                                  Byte.Parse(code.Substring(2, 2), NumberStyles.HexNumber),
                                                  Byte.Parse(code.Substring(4, 2), NumberStyles.HexNumber));
            }
            else if (code.Length == 8)
            {
                color = SysDrawing.Color.FromArgb(Byte.Parse(code.Substring(0, 2), NumberStyles.HexNumber),
                                                  Byte.Parse(code.Substring(2, 2), NumberStyles.HexNumber),
                                                  Byte.Parse(code.Substring(4, 2), NumberStyles.HexNumber),
                                                  Byte.Parse(code.Substring(6, 2), NumberStyles.HexNumber));
            }
        }

        return color;
    }

    /// <summary>
    /// Follows the same parsing rules as StringToColor, but builds a WPF colour.
    /// </summary>
    public static System.Windows.Media.Color StringToMediaColor(String? colorcode)
    {
        System.Windows.Media.Color color = System.Windows.Media.Colors.Transparent;

        if (!String.IsNullOrEmpty(colorcode))
        {
            var code = colorcode.Replace("#", "");
            if (code.Length == 6)
            {
                color = System.Windows.Media.Color.FromArgb(255,
                                                  Byte.Parse(code.Substring(0, 2), NumberStyles.HexNumber),
                                                  Byte.Parse(code.Substring(2, 2), NumberStyles.HexNumber),
                                                  Byte.Parse(code.Substring(4, 2), NumberStyles.HexNumber));
            }
            else if (code.Length == 8)
            {
                color = System.Windows.Media.Color.FromArgb(Byte.Parse(code.Substring(0, 2), NumberStyles.HexNumber),
                                                  Byte.Parse(code.Substring(2, 2), NumberStyles.HexNumber),
                                                  Byte.Parse(code.Substring(4, 2), NumberStyles.HexNumber),
                                                  Byte.Parse(code.Substring(6, 2), NumberStyles.HexNumber));
            }
        }

        return color;
    }

    /// <summary>
    /// A negative factor darkens by scaling toward 0: -0.5 turns R 200 into 100. A positive factor
    /// moves each channel toward 255: 0.5 turns R 100 into 155 * 0.5 + 100 = 177.5, truncated to
    /// 177. Alpha is kept. Factors are expected between -1 and 1.
    /// </summary>
    public static System.Windows.Media.Color AdjustBrightness(this System.Windows.Media.Color color, Single correctionFactor)
    {
        Single red   = color.R;
        Single green = color.G;
        Single blue  = color.B;

        if (correctionFactor < 0)
        {
            correctionFactor =  1 + correctionFactor;
            red              *= correctionFactor;
            green            *= correctionFactor;
            blue             *= correctionFactor;
        }
        else
        {
            red   = ((255 - red) * correctionFactor) + red;
            green = ((255 - green) * correctionFactor) + green;
            blue  = ((255 - blue) * correctionFactor) + blue;
        }

        return System.Windows.Media.Color.FromArgb(color.A, (byte)red, (byte)green, (byte)blue);
    }

    /// <summary>
    /// Maps each format to one or more leading-byte signatures, written as two-digit uppercase hex
    /// strings. These are the strings that TryGetImageType compares against.
    /// </summary>
    private static readonly Dictionary<SysDrawImage2.ImageFormat, string[][]> SignatureTable = new Dictionary<SysDrawImage2.ImageFormat, string[][]>
    {
{
            // https://www.filesignatures.net/signatures/index.php?page=search&search=FFD8FFEE&mode=SIG
            SysDrawImage2.ImageFormat.Jpeg,
            new[]
            {
                new[] { "FF", "D8", "FF", "DB" },
                new[] { "FF", "D8", "FF", "EE" },
                new[] { "FF", "D8", "FF", "E0", "00", "10", "4A", "46", "49", "46", "00", "01" }
            }
},
{
            // https://www.filesignatures.net/signatures/index.php?search=GIF87&mode=SIG
            SysDrawImage2.ImageFormat.Gif,
            new[]
            {
                new[] { "47", "49", "46", "38", "37", "61" },
                new[] { "47", "49", "46", "38", "39", "61" }
            }
},
{
            SysDrawImage2.ImageFormat.Png, new[] { new[] { "89", "50", "4E", "47", "0D", "0A", "1A", "0A" } }
},
{
            SysDrawImage2.ImageFormat.Bmp, new[] { new[] { "42", "4D" } }
}
    };

    /// <summary>
    /// Tests each signature against the start of imageData, one byte at a time, and returns the
    /// format of the first signature whose bytes all match. If none match, format is null and the
    /// result is false.
    /// </summary>
    public static Boolean TryGetImageType(Byte[] imageData, [NotNullWhen(true)] out SysDrawImage2.ImageFormat? format)
    {
        foreach (var (format1, signatures) in SignatureTable)
        foreach (string[] signature in signatures)
        {
            var  match = true;
            for (var i = 0; i < signature.Length; i++)
            {
                string  signaturePart = signature[i];
                // X2 gives two uppercase hex digits, which is the same form used in the table, so
                // a plain string compare works.
                var     dataPart      = imageData[i].ToString("X2");
                if (signaturePart != dataPart)
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                format = format1;
                return true;
            }
        }

        format = null;
        return false;
    }

    /// <summary>
    /// Throws ArgumentException when no signature matches, instead of returning false.
    /// </summary>
    public static SysDrawImage2.ImageFormat GetImageType(Byte[] imageData)
    {
        return TryGetImageType(imageData, out var format) ? format : throw new ArgumentException("The byte array did not match any known image file signatures.");
    }


    /// <summary>
    /// Returns a new colour-inverted bitmap and leaves alpha unchanged.
    /// </summary>
    public static SysDrawing.Bitmap Invert(this SysDrawing.Bitmap source)
    {
        var bm = new SysDrawing.Bitmap(source.Width, source.Height); //Make a bitmap the same size as the original

        // The diagonal -1 values negate R, G and B, and the last row adds 1 to each. Every channel
        // becomes 1 - value, so a red of 0.2 becomes 0.8.
        var cm  = new SysDrawImage2.ColorMatrix(new[]
                                                {
                                                    new[] { -1.0f, 0.0f, 0.0f, 0.0f, 0.0f },
                                                    new[] { 0.0f, -1.0f, 0.0f, 0.0f, 0.0f },
                                                    new[] { 0.0f, 0.0f, -1.0f, 0.0f, 0.0f },
                                                    new[] { 0.0f, 0.0f, 0.0f, 1.0f, 0.0f },
                                                    new[] { 1.0f, 1.0f, 1.0f, 0.0f, 1.0f }
                                                });
        using (var att = new SysDrawImage2.ImageAttributes())
        {
            att.SetColorMatrix(cm);
            using (var gr = SysDrawing.Graphics.FromImage(bm))
            {
                gr.DrawImage(source, new SysDrawing.Rectangle(0, 0, source.Width, source.Height), 0, 0, source.Width, source.Height, SysDrawing.GraphicsUnit.Pixel,
                             att);
            }
        }

        return bm;
    }

    /// <summary>
    /// Tries whole point sizes counting down from the font's size and returns the first whose
    /// measured text width is strictly less than width. If none fits it returns the size 1 font. It
    /// returns null only when the starting size truncates to 0.
    /// </summary>
    public static SysDrawing.Font? AdjustSize(this SysDrawing.Font font, SysDrawing.Graphics graphics, String text, Int32 width)
    {
        SysDrawing.Font? result = null;
        for (var i = (Int32)font.Size; i > 0; i--)
        {
            result = new SysDrawing.Font(font.Name, i, font.Style);
            var fontWidth = graphics.MeasureString(text, result);
            if (width > Convert.ToInt32(fontWidth.Width))
                return result;
        }

        return result;
    }

    /// <summary>
    /// Converts the WPF colour to its System.Drawing equivalent and delegates.
    /// </summary>
    public static SysDrawing.Bitmap WatermarkImage(this SysDrawing.Bitmap image, String text, System.Windows.Media.Color color, Int32 maxfontsize = 0)
    {
        return image.WatermarkImage(text, SysDrawing.Color.FromArgb(color.A, color.R, color.G, color.B), maxfontsize);
    }
    
    /// <summary>
    /// Returns a new bitmap with the original drawn on a transparent canvas and the text centred
    /// over it. The input bitmap is not changed.
    /// </summary>
    public static SysDrawing.Bitmap WatermarkImage(this SysDrawing.Bitmap image, String text, SysDrawing.Color color, Int32 maxfontsize = 0)
    {
        Int32              imageWidth  = image.Width;
        Int32              imageHeight = image.Height;

        SysDrawing.Bitmap  image2      = new SysDrawing.Bitmap(imageWidth, imageHeight);
        SysDrawing.Graphics
                           graphics    = SysDrawing.Graphics.FromImage(image2);
        graphics.InterpolationMode  = SysDrawing.Drawing2D.InterpolationMode.High;
        graphics.SmoothingMode      = SysDrawing.Drawing2D.SmoothingMode.HighQuality;

        graphics.Clear(SysDrawing.Color.Transparent);
        graphics.DrawImage(image, 0, 0, imageWidth, imageHeight);

        // The search starts at 96 point Arial and aims for under 90% of the image width, so a
        // 500-pixel-wide image allows text narrower than 450 pixels.
        SysDrawing.Font font = new SysDrawing.Font("Arial", 96.0F)
                               .AdjustSize(graphics, text, (Int32)((Single)image.Width * .9f))!;
        // A positive maxfontsize caps the size found by the search. Zero or less means no cap.
        if (maxfontsize > 0
            && font.Size > maxfontsize)
            font = new SysDrawing.Font("Arial", maxfontsize);

        var brush         = new SysDrawing.SolidBrush(color);
        var stringFormat = new SysDrawing.StringFormat
                           {
                               Alignment     = SysDrawing.StringAlignment.Center,
                               LineAlignment = SysDrawing.StringAlignment.Center
                           };

        graphics.DrawString(text, font, brush, new SysDrawing.Rectangle(0, 0, imageWidth, imageHeight), stringFormat);
        graphics.Dispose();

        return image2;
    }

    /// <summary>
    /// Converts to HSL with the ColorHelper library, lets action change the HSL values, then
    /// converts back, always keeping the original alpha.
    /// </summary>
    private static System.Windows.Media.Color AdjustColor(System.Windows.Media.Color color, Action<HSL> action)
    {
        HSL  hsl = ColorHelper.ColorConverter.RgbToHsl(new RGB(color.R, color.G, color.B));
        action.Invoke(hsl);
        RGB  rgb = ColorHelper.ColorConverter.HslToRgb(hsl);
        return System.Windows.Media.Color.FromArgb(color.A, rgb.R, rgb.G, rgb.B);
    }

    /// <summary>
    /// Clamps percentage to the range -100 to 100. A positive amount moves original that fraction
    /// of the way toward 100: 40 with +50 gives 40 + 50 * 60 / 100 = 70.
    /// </summary>
    private static Int32 AdjustPercentage(Int32 original, Int32 percentage)
    {
        Int32 amount = SysMath.Min(100, SysMath.Max(-100, percentage));
        var adjustment = amount < 0 ? (Byte)(amount * original / 100) : (Byte)(amount * (100 - original) / 100);
        return original + adjustment;
    }


    /// <summary>
    /// Adds degrees to the hue. No wrapping is done here.
    /// </summary>
    public static System.Windows.Media.Color AdjustHue(this System.Windows.Media.Color color, Int32 degrees)
    {
        return AdjustColor(color, hsl => { hsl.H += degrees; });
    }

    /// <summary>
    /// Shifts saturation relative to its current value with AdjustPercentage, unlike SetSaturation,
    /// which replaces it.
    /// </summary>
    public static System.Windows.Media.Color AdjustSaturation(this System.Windows.Media.Color color, Int32 percentage)
    {
        return AdjustColor(color, hsl => hsl.S = (Byte)AdjustPercentage(hsl.S, percentage));
    }

    /// <summary>
    /// Replaces saturation with the given value, cast to a byte.
    /// </summary>
    public static System.Windows.Media.Color SetSaturation(this System.Windows.Media.Color color, Int32 percentage)
    {
        return AdjustColor(color, hsl => hsl.S = (Byte)percentage);
    }

    /// <summary>
    /// Shifts lightness relative to its current value with AdjustPercentage.
    /// </summary>
    public static System.Windows.Media.Color AdjustLightness(this System.Windows.Media.Color color, Int32 percentage)
    {
        return AdjustColor(color, hsl => hsl.L = (Byte)AdjustPercentage(hsl.L, percentage));
    }

    /// <summary>
    /// Replaces lightness with the given value, cast to a byte.
    /// </summary>
    public static System.Windows.Media.Color SetLightness(this System.Windows.Media.Color color, Int32 percentage)
    {
        return AdjustColor(color, hsl => hsl.L = (Byte)percentage);
    }

    public static System.Windows.Media.Color SetAlpha(this System.Windows.Media.Color color, Byte alpha)
    {
        return System.Windows.Media.Color.FromArgb(alpha, color.R, color.G, color.B);
    }

    public static HSL ToHSL(this System.Windows.Media.Color color)
    {
        return ColorHelper.ColorConverter.RgbToHsl(new RGB(color.R, color.G, color.B));
    }

    /// <summary>
    /// The result is always opaque because FromRgb sets alpha to 255.
    /// </summary>
    public static System.Windows.Media.Color ToColor(this HSL hsl)
    {
        var rgb = ColorHelper.ColorConverter.HslToRgb(hsl);
        return System.Windows.Media.Color.FromRgb(rgb.R, rgb.G, rgb.B);
    }

    public static HSL ToHSL(this SysDrawing.Color color)
    {
        return ColorHelper.ColorConverter.RgbToHsl(new RGB(color.R, color.G, color.B));
    }

    /// <summary>
    /// Chooses white or black text for a background colour from its weighted perceived brightness.
    /// White gives 255, so the result is black. Pure blue gives sqrt(255² * 0.114), about 86, which
    /// is below 130, so the result is white.
    /// </summary>
    public static System.Windows.Media.Color GetForegroundColor(this System.Windows.Media.Color c, Int32 threshold = 130)
    {
        var result = SysMath.Sqrt(
                                 c.R * c.R * .299 +
                                 c.G * c.G * .587 +
                                 c.B * c.B * .114
                                );

        return (Int32)result < threshold ? System.Windows.Media.Colors.White : System.Windows.Media.Colors.Black;
    }

    public static UInt32 ToUint(this SysDrawing.Color color)
    {
        // Packs the channels as AARRGGBB. The shifts happen in Int32, so an alpha of 255 gives a
        // negative value, and in the default unchecked context the cast keeps the same bits. A
        // 255, R 16, G 32, B 48 gives 0xFF102030.
        return (UInt32)((color.A << 24) | (color.R << 16) | (color.G << 8) | (color.B << 0));
    }
    
    public static UInt32 ToUint(this System.Windows.Media.Color color)
    {
        // Packs AARRGGBB like the System.Drawing overload, casting each shifted part to UInt32
        // before combining them.
        return (UInt32)(color.A << 24) | (UInt32)(color.R << 16) | (UInt32)(color.G << 8) | color.B;
    }

    /// <summary>
    /// Finds the installed GDI+ encoder whose FormatID equals the format's Guid. Returns null if
    /// there is none.
    /// </summary>
    public static SysDrawImage2.ImageCodecInfo? GetEncoder(SysDrawImage2.ImageFormat format)
    {
        foreach (var codec in SysDrawImage2.ImageCodecInfo.GetImageEncoders())
            if (codec.FormatID == format.Guid)
                return codec;

        return null;
    }

    /// <summary>
    ///     Bitmap to pdf format of given memory stream, returns output as a byte array
    /// </summary>
    public static Byte[]? BitmapToPdf(SysDrawing.Bitmap bitmap)
    {
        var array = new Byte[0];

        using (var bitmapstream = new MemoryStream())
        {
            bitmap.Save(bitmapstream, SysDrawImage2.ImageFormat.Png);
            array = BitmapToPdf(bitmapstream);
        }

        return array;
    }

    /// <summary>
    /// Wraps the encoded image bytes in a stream and passes it to the stream overload.
    /// </summary>
    public static Byte[]? BitmapToPdf(Byte[] bitmap)
    {
        var array = new Byte[0];

        using (var bitmapstream = new MemoryStream(bitmap))
            array = BitmapToPdf(bitmapstream);

        return array;
    }

    /// <summary>
    /// Builds a one-page PDF with the image drawn at the page origin and returns the saved document
    /// bytes.
    /// </summary>
    public static Byte[]? BitmapToPdf(Stream stream)
    {
        var array = new Byte[0];

        PdfDocument  doc   = new PdfDocument();
        PdfGraphics  grap  = doc.Pages.Add().Graphics;
        // The position is rewound because the Bitmap overload leaves its stream at the end after
        // Save.
        stream.Position = 0;
        PdfBitmap    image = new PdfBitmap(stream);

        grap.DrawImage(image, 0, 0);

        using (var mem = new MemoryStream())
        {
            doc.Save(mem);
            mem.Position = 0;
            // The document is saved to mem before Close, so the bytes are already captured when
            // the document is released.
            doc.Close(true);
            array = mem.ToArray();
        }

        return array;
    }

    /// <summary>
    /// Checks only whether data starts with the five ASCII bytes of "%PDF-". Shorter data gives
    /// fewer bytes to compare and returns false.
    /// </summary>
    public static bool IsPdf(Byte[] data)
    {
        var  RawData = Encoding.ASCII.GetBytes("%PDF-");
        return data.Take(RawData.Length).SequenceEqual(RawData);
    }

    /// <summary>
    ///     Loads <paramref name="pdfData" /> then returns the given <paramref name="page" /> as an image with the given
    ///     <paramref name="width" /> and <paramref name="height" />
    /// </summary>
    /// <param name="pdfData"></param>
    /// <param name="page"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <returns></returns>
    public static byte[] GetPDFThumbnail(byte[] pdfData, int width, int height, int page = 0)
    {
        using (var mem = new MemoryStream(pdfData))
        using (var converter = new PdfToImageConverter(mem))
        using (var img = new MemoryStream())
        {
            var  result = converter.Convert(page, new SysDrawing.SizeF(width, height), true, false, false);
            result.Position = 0;
            result.CopyTo(img);
            return img.ToArray();
        }
    }

    /// <summary>
    /// Renders every page from 0 to PageCount - 1 at the requested size. Each returned page stream
    /// is copied into its own byte array.
    /// </summary>
    public static byte[][] GetPDFThumbnails(byte[] pdfData, int width, int height)
    {
        using (var mem = new MemoryStream(pdfData))
        using (var converter = new PdfToImageConverter(mem))
        {
            var result = converter.Convert(0, converter.PageCount -1, new SysDrawing.SizeF(width, height), true, false, false).ToArray(x =>
            {
                using var img = new MemoryStream();
                x.Position = 0;
                x.CopyTo(img);
                return img.ToArray();
            });
            return result;
        }
    }
    
    /// <summary>
    /// Renders one page at the converter's default size and returns the image bytes it produced.
    /// </summary>
    public static Byte[] PDFToBitmap(Byte[] pdfData, int page = 0)
    {
        using (MemoryStream fileStream = new MemoryStream(pdfData))
        using (PdfToImageConverter converter = new PdfToImageConverter(fileStream))
        using (MemoryStream image2 = new MemoryStream())
        {
            //Convert the specified page to bitmap and copy it to the memory stream.
            Stream stream = converter.Convert(page, false, false);
            stream.Position = 0;
            stream.CopyTo(image2);
            return image2.ToArray();
        }
    }

    /// <summary>
    /// Renders all pages at the default size and returns one byte array per page.
    /// </summary>
    public static Byte[][] PDFToByteArrays(Byte[] pdfData)
    {
        using (MemoryStream fileStream = new MemoryStream(pdfData))
        using (PdfToImageConverter converter = new PdfToImageConverter(fileStream))
        {
            var page2 = converter.Convert(0, converter.PageCount -1, false, false).ToArray(x =>
                                                                                              {
                                                                                                  using var img = new MemoryStream();
                                                                                                  x.Position = 0;
                                                                                                  x.CopyTo(img);
                                                                                                  return img.ToArray();
                                                                                              });
            return page2;
        }
    }

    /// <summary>
    /// Converts every page into a GDI+ bitmap. The other PDF render methods build on this.
    /// </summary>
    public static SysDrawing.Bitmap[] PDFToBitmapArray(Byte[] pdfData)
    {
        using (MemoryStream fileStream = new MemoryStream(pdfData))
        using (PdfToImageConverter converter = new PdfToImageConverter(fileStream))
        {
            return converter.Convert(0, converter.PageCount - 1, false, false).ToArray(x => new SysDrawing.Bitmap(x));
        }
    }

    /// <summary>
    /// Turns each rendered page into a frozen WPF BitmapSource. The Profiler scope is disposed when
    /// the method returns.
    /// </summary>
    public static List<ImageSource> RenderPDFToImageSources(Byte[] pdfData, ImageEncoding encoding = ImageEncoding.JPEG)
    {
        using var profiler = new Profiler(true, "RenderPDFToImageSources");
        var result = new List<ImageSource>();

        var pages = PDFToBitmapArray(pdfData);
        if (pages != null)
        {
            foreach (var page in pages)
            {
                // GetHbitmap creates a new GDI handle for each page. CreateBitmapSourceFromHBitmap
                // copies the pixels, so the handle is deleted in finally whether or not the
                // conversion succeeds.
                IntPtr hBmp = page.GetHbitmap();
                try
                {
                    ImageSource safe = Imaging.CreateBitmapSourceFromHBitmap(hBmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Freezing makes the sources usable from threads other than the one that
                    // created them.
                    safe.Freeze();
                    result.Add(safe);
                } 
                finally
                {
                    DeleteObject(hBmp);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Re-encodes each rendered page. JPEG uses a single quality parameter of 100, while TIFF and
    /// PNG pass null parameters to use the encoder defaults.
    /// </summary>
    public static List<byte[]> RenderPDFToImageBytes(Byte[] pdfData, ImageEncoding encoding = ImageEncoding.JPEG)
    {
        List<byte[]> result = new List<byte[]>();
        
        var pages = PDFToBitmapArray(pdfData);

        ImageCodecInfo? encoder;
        EncoderParameters? parameters = null;

        if (encoding == ImageEncoding.JPEG)
        {
            encoder = GetEncoder(SysDrawImage2.ImageFormat.Jpeg);
            parameters = new EncoderParameters(1);
            var encoderParameter = new EncoderParameter(SysDrawImage2.Encoder.Quality, 100L);
            parameters.Param[0] = encoderParameter;
        }
        else if (encoding == ImageEncoding.TIFF)
            encoder = GetEncoder(SysDrawImage2.ImageFormat.Tiff);
        else
            encoder = GetEncoder(SysDrawImage2.ImageFormat.Png);

        foreach (var page in pages)
        {
            using (var image = new MemoryStream())
            {
                page.Save(image, encoder, parameters);
                result.Add(image.ToArray());
            }
        }

        return result;
    }

    /// <summary>
    /// Lays the text out in 14 point Courier across as many PDF pages as it needs, then rasterises
    /// each page and encodes it as JPEG at quality 100.
    /// </summary>
    public static List<byte[]> RenderTextFileToImages(string textData)
    {
        //Create a new PDF document.
        PdfDocument document = new PdfDocument();

        //Add a PDF page to the document
        PdfPage page = document.Pages.Add();

        //Create a font
        PdfStandardFont font = new PdfStandardFont(PdfFontFamily.Courier, 14);

        //Create a PdfTextElement to draw the text
        PdfTextElement text = new PdfTextElement(textData, font);

        //Specify the layout settings
        PdfLayoutFormat format = new PdfLayoutFormat()
        {
            Layout = PdfLayoutType.Paginate,
            Break = PdfLayoutBreakType.FitPage
        };

        //Draw text on page with specified area and layout settings
        text.Draw(page, new SysDrawing.RectangleF(0, 0, page.GetClientSize().Width, page.GetClientSize().Height), format);

        //Save the PDF document
        using (MemoryStream pdfStream = new MemoryStream())
        {
            document.Save(pdfStream);
            // Rasterises the saved PDF with the same page conversion used by the other PDF
            // helpers.
            var pages = PDFToBitmapArray(pdfStream.ToArray());

            var encoder = GetEncoder(SysDrawImage2.ImageFormat.Jpeg);
            var jpgEncoder = SysDrawImage2.Encoder.Quality;
            var encoderParameters = new EncoderParameters(1);
            var encoderParameter = new EncoderParameter(jpgEncoder, 100L);
            encoderParameters.Param[0] = encoderParameter;

            var result = new List<byte[]>();
            if (pages != null)
            {
                foreach (var bmp in pages)
                {
                    using (var pageStream = new MemoryStream())
                    {
                        bmp.Save(pageStream, encoder, encoderParameters);
                        result.Add(pageStream.ToArray());
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Builds button content: a Frame holding a two-row grid, with a 32x32 image in the star-sized
    /// top row and the caption in the auto-sized bottom row.
    /// </summary>
    public static ContentControl CreatePreviewWindowButtonContent(string caption, SysWindows.Media.ImageSource image)
    {
        var result = new Frame
        {
            Padding = new Thickness(0),
            Margin = new Thickness(10, 10, 10, 5)
        };
        Grid grid = new Grid
        {
            Margin = new Thickness(0)
        };
        grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

        Image imagewidget = new Image
        {
            Source = image,
            Height = 32,
            Width = 32
        };
        imagewidget.SetValue(Grid.RowProperty, 0);
        imagewidget.Margin = new Thickness(4);
        grid.Children.Add(imagewidget);

        // The TextBox is disabled and borderless so it shows wrapped, centred text no wider than
        // 90 and cannot be edited.
        TextBox textwidget = new TextBox
        {
            IsEnabled = false,
            Text = caption,
            BorderThickness = new Thickness(0),
            TextWrapping = TextWrapping.WrapWithOverflow,
            MaxWidth = 90,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        textwidget.SetValue(Grid.RowProperty, 1);
        grid.Children.Add(textwidget);
        
        result.Content = grid;
        return result;
    }

    /// <summary>
    /// Compares formats with Equals and returns the extension without a dot. MemoryBmp is reported
    /// as "bmp". Any unlisted format gives an empty string.
    /// </summary>
    public static string AsExtension(this SysDrawImage2.ImageFormat format)
    {
        if (format.Equals(SysDrawImage2.ImageFormat.Bmp) || format.Equals(SysDrawImage2.ImageFormat.MemoryBmp))
            return "bmp";
        if (format.Equals(SysDrawImage2.ImageFormat.Emf))
            return "emf";
        if (format.Equals(SysDrawImage2.ImageFormat.Wmf))
            return "wmf";
        if (format.Equals(SysDrawImage2.ImageFormat.Gif))
            return "gif";
        if (format.Equals(SysDrawImage2.ImageFormat.Jpeg))
            return "jpeg";
        if (format.Equals(SysDrawImage2.ImageFormat.Png))
            return "png";
        if (format.Equals(SysDrawImage2.ImageFormat.Tiff))
            return "tiff";
        if (format.Equals(SysDrawImage2.ImageFormat.Exif))
            return "exif";
        if (format.Equals(SysDrawImage2.ImageFormat.Icon))
            return "ico";

        return "";
    }

    /// <summary>
    /// Returns false if either image is null, even when both are. Otherwise the BMP encodings of
    /// the two images are compared byte by byte.
    /// </summary>
    public static bool IsEqual(this BitmapImage image1, BitmapImage image2)
    {
        if (image1 is null || image2 is null)
            return false;

        return image1.ToBytes().SequenceEqual(image2.ToBytes());
    }

    /// <summary>
    /// Encodes the image as BMP. A null image, or any exception while encoding, gives an empty
    /// array.
    /// </summary>
    public static Byte[] ToBytes(this BitmapImage image)
    {
        Byte[] bit = new Byte[0];

        if (image is not null)
        {
            try
            {
                var bitmapEncoder = new BmpBitmapEncoder();
                bitmapEncoder.Frames.Add(BitmapFrame.Create(image));

                using var ms = new MemoryStream();
                bitmapEncoder.Save(ms);
                bit = ms.ToArray();
                return bit;
            }
            catch (Exception)
            {
            }
        }

        return bit;
    }

    /// <summary>
    /// Copies a WPF resource, given as a relative or absolute URI, into a new MemoryStream rewound
    /// to 0 and closes the resource stream. Returns null when no resource info or stream comes
    /// back.
    /// </summary>
    public static MemoryStream? LoadResourceToMemoryStream(string resourcePath)
    {
        StreamResourceInfo? info = Application.GetResourceStream(new Uri(resourcePath, UriKind.RelativeOrAbsolute));
        if(info is not null && info.Stream is not null)
        {
            MemoryStream result = new MemoryStream();
            info.Stream.CopyTo(result);
            result.Position =0;
            info.Stream.Close();
            return result;
        }
        return null;
    }
    
    /// <summary>
    /// The loaded stream is disposed once the conversion returns.
    /// </summary>
    public static ImageSource? SvgToBitmapImage(string resource)
    {
        using var stream = LoadResourceToMemoryStream(resource);
        return SvgToBitmapImage(stream);
    }
    
    /// <summary>
    /// Converts SVG to a raster image in memory, then decodes it with OnLoad so the raster stream
    /// can be disposed on return. The image is frozen. Returns null when the conversion reports
    /// failure.
    /// </summary>
    public static ImageSource? SvgToBitmapImage(Stream stream)
    {
        using var raster = new MemoryStream();
        var converter  = new StreamSvgConverter(new WpfDrawingSettings());
        if (converter.Convert(stream, raster))
        {
            raster.Position = 0;
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = raster;
            image.CacheOption  = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            
            return image;
        }

        return null;
    }
    
    /// <summary>
    /// The loaded stream is disposed once the conversion returns.
    /// </summary>
    public static ImageSource? SvgToDrawingImage(string resource)
    {
        using var stream = LoadResourceToMemoryStream(resource);
        return SvgToDrawingImage(stream);
    }
    
    /// <summary>
    /// Runs the same conversion but returns the converter's vector Drawing wrapped in a
    /// DrawingImage. The raster output is thrown away.
    /// </summary>
    public static ImageSource? SvgToDrawingImage(Stream stream)
    {
        using var raster = new MemoryStream();
        var converter  = new StreamSvgConverter(new WpfDrawingSettings());  
        if (converter.Convert(stream, raster))
        {
            return new DrawingImage(converter.Drawing);
        }

        return null;
    }

    /// <summary>
    /// Selects the encoder used by RenderPDFToImageBytes: JPEG at quality 100, TIFF, or PNG for any
    /// other value.
    /// </summary>
    public enum ImageEncoding
    {
        JPEG,
        TIFF,
        PNG
    }
}
