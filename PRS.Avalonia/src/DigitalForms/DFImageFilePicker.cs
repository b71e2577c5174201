/*
 * Lets the user pick image or PDF files, turns each into encoded image bytes, and can stitch
 * several images into one JPEG. PickImages reads each chosen file fully into memory and hands the
 * bytes to ConvertToImages. ConvertToImages passes non-PDF data through unchanged and renders a
 * PDF into page images at PdfDpi. CombineImages stacks such images vertically, centred and
 * separated by gaps. It scales the whole sheet down so its height stays within MaxCombinedHeight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using SkiaSharp;

namespace PRS.Avalonia.DigitalForms;

internal static class DFImageFilePicker
{
    private static readonly FilePickerFileType ImagesAndPdfs = new FilePickerFileType("Images and PDFs")
    {
        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.pdf" },
        MimeTypes = new[] { "image/*", "application/pdf" },
        AppleUniformTypeIdentifiers = new[] { "public.image", "com.adobe.pdf" }
    };

    private const int PdfDpi = 150;
    /// <summary>
    /// Upper bound on the combined sheet height in pixels; taller stacks are scaled down uniformly,
    /// widths included.
    /// </summary>
    private const int MaxCombinedHeight = 65_000;
    private const int PageGap = 10;

    /// <summary>
    /// Returns an empty array when there is no top-level window or when any file fails. On failure
    /// the error is logged and shown, and images already read from earlier files are dropped.
    /// </summary>
    public static async Task<byte[][]> PickImages(bool allowMultiple)
    {
        if (App.TopLevel == null)
            return [];

        try
        {
            var files = await App.TopLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select Image or PDF",
                AllowMultiple = allowMultiple,
                FileTypeFilter = new[] { ImagesAndPdfs }
            });

            var result = new List<byte[]>();

            foreach (var file in files)
            {
                using var ms = new MemoryStream();
                var stream = await file.OpenReadAsync();
                try
                {
                    await stream.CopyToAsync(ms);
                }
                finally
                {
                    await stream.DisposeAsync();
                }

                result.AddRange(await ConvertToImages(ms.ToArray()));
            }

            return result.ToArray();
        }
        catch (Exception ex)
        {
            PlatformTools.Logger.LogExceptionMessage(ex, "DFImageFilePicker.PickImages");
            await MessageDialog.ShowMessage($"Unable to load file.\n{ex.Message}");
            return [];
        }
    }

    private static async Task<byte[][]> ConvertToImages(byte[] data)
    {
        if (!IsPdf(data))
            return [data];

        var result = await PlatformTools.PdfRenderer.PdfToImagesAsync(data, PdfDpi);
        // A null result from the renderer becomes an empty array, so such a PDF adds nothing to
        // the picked list.
        return result ?? [];
    }

    /// <summary>
    /// Exactly one image is returned untouched, with no decode or JPEG re-encode. Images that fail
    /// to decode are skipped, and if none decode the first input is returned as is.
    /// </summary>
    public static byte[] CombineImages(byte[][] images)
    {
        if (images.Length == 1)
            return images[0];

        var bitmaps = images
            .Select(x => SKBitmap.Decode(x))
            .Where(x => x != null)
            .ToArray();

        try
        {
            if (bitmaps.Length == 0)
                return images[0];

            var maxWidth = bitmaps.Max(x => x.Width);
            var totalHeight = bitmaps.Sum(x => x.Height)
                              + PageGap * (bitmaps.Length - 1);

            // Scale is 1 unless the stack is too tall. Two 1000x40000 pages give totalHeight 80010
            // and a scale of about 0.812, so the canvas is about 812 wide and 65000 high, and the
            // gap shrinks along with the pages.
            var scale = Math.Min(1f, (float)MaxCombinedHeight / totalHeight);
            var info = new SKImageInfo(
                Math.Max(1, (int)(maxWidth * scale)),
                Math.Max(1, (int)(totalHeight * scale)));

            using var surface = SKSurface.Create(info);
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.LightGray);

            using var whitePaint = new SKPaint { Color = SKColors.White };

            var y = 0f;
            foreach (var bitmap in bitmaps)
            {
                var w = bitmap.Width * scale;
                var h = bitmap.Height * scale;
                // Narrower pages are centred horizontally, and y advances by each scaled page
                // height plus the scaled gap.
                var rect = SKRect.Create((info.Width - w) / 2f, y, w, h);

                canvas.DrawRect(rect, whitePaint);

                using var image = SKImage.FromBitmap(bitmap);
                canvas.DrawImage(
                    image,
                    rect,
                    new SKPaint { FilterQuality = SKFilterQuality.High });

                y += h + PageGap * scale;
            }

            using var snapshot = surface.Snapshot();
            using var output = snapshot.Encode(SKEncodedImageFormat.Jpeg, 80);
            return output.ToArray();
        }
        finally
        {
            foreach (var bitmap in bitmaps)
                bitmap.Dispose();
        }
    }

    /// <summary>
    /// Data shorter than five bytes never matches, since Take returns fewer bytes and SequenceEqual
    /// fails.
    /// </summary>
    private static bool IsPdf(byte[] data)
    {
        var header = System.Text.Encoding.ASCII.GetBytes("%PDF-");
        return data.Take(header.Length).SequenceEqual(header);
    }
}
