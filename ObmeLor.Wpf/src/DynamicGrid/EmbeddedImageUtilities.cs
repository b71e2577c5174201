/*
 * Helpers for image fields: picking files, turning PDFs into page images, stacking several pages
 * into one JPEG, and moving images between WPF Image controls and bytes or base64 text. Selected
 * files pass through LoadImageFiles and ConvertToImages, which produce one byte array per image,
 * and SelectImageFile then merges them with CombineImages. Data that fails to load shows a
 * caller-supplied or gray watermarked placeholder instead.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows.Media.Imaging;
using ObmeLor.Core;
using ObmeLor.WPF;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using Image = System.Windows.Controls.Image;

namespace ObmeLor.DynamicGrid;

public static class EmbeddedImageUtilities
{
    /// <summary>
    /// Built on first request and then reused for every caller.
    /// </summary>
    private static BitmapImage? EmptyImage;
    private static BitmapImage? EmptySignature;

    public static System.Windows.Media.ImageSource CreateEmptyImage()
    {
        EmptyImage ??= ImageUtils.AsBitmapImage(
            ImageUtils.WatermarkImage(new System.Drawing.Bitmap(256, 256), "No Image",
                System.Drawing.Color.Gray, 0), true)!;
        return EmptyImage;
    }

    public static System.Windows.Media.ImageSource CreateEmptySignature()
    {
        EmptySignature ??= ImageUtils.AsBitmapImage(
            ImageUtils.WatermarkImage(new System.Drawing.Bitmap(400, 400), "No Signature", System.Drawing.Color.Gray,
                0), true)!;
        return EmptySignature;
    }

    private const string ImageFileFilter =
        "Images and PDFs (*.jpg;*.jpeg;*.png;*.bmp;*.pdf)|*.png;*.jpg;*.jpeg;*.bmp;*.pdf|Image Files (*.jpg;*.jpeg;*.png;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|PDF Files (*.pdf)|*.pdf";

    private const int MaxCombinedHeight = 65000;
    private const int PageGap = 10;

    /// <summary>
    /// A PDF gives the byte arrays ImageUtils renders from it, or an empty array after logging if
    /// rendering throws. Any other data is returned unchecked as the only element.
    /// </summary>
    public static byte[][] ConvertToImages(byte[] data)
    {
        if (ImageUtils.IsPdf(data))
        {
            try
            {
                return ImageUtils.PDFToByteArrays(data)!;
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", $"Unable to render PDF: {ex.Message}\n{ex.StackTrace}");
                return [];
            }
        }

        return [data];
    }

    public static byte[][] LoadImageFiles(IEnumerable<string> filenames)
    {
        return filenames.SelectMany(file => ConvertToImages(File.ReadAllBytes(file))).ToArray();
    }

    /// <summary>
    /// Returns true only when the dialog is confirmed and at least one image results. A cancelled
    /// dialog leaves images null, while a confirmed one that yields nothing leaves it empty.
    /// </summary>
    public static bool SelectImageFiles([NotNullWhen(true)] out byte[][]? images, bool multiSelect)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = ImageFileFilter,
            Multiselect = multiSelect
        };

        if (dialog.ShowDialog() == true)
        {
            images = LoadImageFiles(dialog.FileNames);
            return images.Length > 0;
        }

        images = null;
        return false;
    }

    public static bool SelectImageFile([NotNullWhen(true)] out byte[]? data)
    {
        if (SelectImageFiles(out var images, false))
        {
            data = CombineImages(images);
            return true;
        }

        data = null;
        return false;
    }

    /// <summary>
    /// Stacks the images top to bottom, each centered within the width of the widest one, with
    /// PageGap pixels of light gray between them. A single image is returned unchanged and is not
    /// re-encoded.
    /// </summary>
    public static byte[] CombineImages(byte[][] images)
    {
        if (images.Length == 1)
        {
            return images[0];
        }

        var bmps = images.Select(x => new System.Drawing.Bitmap(new MemoryStream(x))).ToArray();
        try
        {
            var width = bmps.Max(x => x.Width);
            var height = bmps.Sum(x => x.Height) + PageGap * (bmps.Length - 1);

            // Shrinks everything evenly so the total height stays within MaxCombinedHeight. For
            // example, three 1000x30000 pages give a height of 90020 and a scale of about 0.722,
            // so the output is about 722 wide and 65000 tall. Smaller totals keep a scale of 1.
            var scale = Math.Min(1.0, (double)MaxCombinedHeight / height);

            using (var bmp = new System.Drawing.Bitmap((int)Math.Max(1, width * scale),
                       (int)Math.Max(1, height * scale)))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.LightGray);

                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                    // Kept as a double so scaled heights and gaps add up without rounding on each
                    // page.
                    var Y = 0.0;
                    foreach (var orig in bmps)
                    {
                        var itemWidth = orig.Width * scale;
                        var itemHeight = orig.Height * scale;

                        var x = (bmp.Width - itemWidth) / 2;

                        // Paints a white backing under each page so that transparent areas do not
                        // show the gray background.
                        g.FillRectangle(System.Drawing.Brushes.White, (float)x, (float)Y, (float)itemWidth,
                            (float)itemHeight);
                        g.DrawImage(orig, (float)x, (float)Y, (float)itemWidth, (float)itemHeight);
                        Y += itemHeight + PageGap * scale;
                    }
                }

                using (var stream = new MemoryStream())
                {
                    bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return stream.ToArray();
                }
            }
        }
        finally
        {
            // The source bitmaps are disposed whether composing succeeds or throws.
            foreach (var bmp in bmps)
            {
                bmp.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns null when there is no image, when its source is not a BitmapImage, or when the
    /// caller flags it as empty. Otherwise it adds the bitmap as a frame to the given encoder, so
    /// the encoder decides the format.
    /// </summary>
    public static byte[]? SaveImageToBytes(Image? image, bool isEmpty, BitmapEncoder encoder)
    {
        if (image is null || image.Source is not BitmapImage value)
        {
            return null;
        }

        if (isEmpty)
        {
            return null;
        }

        encoder.Frames.Add(BitmapFrame.Create(value));
        byte[]? data;
        using (var ms = new MemoryStream())
        {
            encoder.Save(ms);
            ms.Seek(0, SeekOrigin.Begin);
            data = ms.ToArray();
        }

        return data;
    }

    public static string SaveImageToString(Image? image, bool isEmpty, BitmapEncoder encoder)
    {
        var value = SaveImageToBytes(image, isEmpty, encoder);
        // No image gives an empty string rather than null.
        return value == null ? "" : Convert.ToBase64String(value);
    }

    public static bool LoadImageFromData(Image? image, object? value,
        Func<System.Windows.Media.ImageSource?>? defImage = null)
    {
        if (image is null)
        {
            return false;
        }

        BitmapImage? bitmap = null;

        try
        {
            // Strings are decoded as base64 and byte arrays as raw image data. Any other value,
            // including null, leaves bitmap null.
            bitmap = value switch
            {
                string data => ImageUtils.BitmapImageFromBase64(data),
                byte[] data => ImageUtils.BitmapImageFromBytes(data),
                _ => bitmap
            };
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "",
                $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
        }

        if (bitmap != null)
        {
            image.Source = bitmap;
            return true;
        }

        // Falls back to the caller's image, or to the shared empty image when no callback is given
        // or the callback returns null.
        image.Source = defImage?.Invoke() ?? CreateEmptyImage();
        return false;
    }
}
