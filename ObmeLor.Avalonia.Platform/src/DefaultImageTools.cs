/*
 * Fallback image and video tools for platforms without native support. Each method logs that it is
 * not implemented. The byte-transforming methods hand back the input array unchanged, and the
 * capture and pick methods complete with null, so callers get no file.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Avalonia.Controls;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;


public class DefaultImageTools : IImageTools
{
    public Logger? Logger { get; set; }
    public byte[] CreateVideoThumbnail(byte[] video, Int32 maxwidth, Int32 maxheight)
    {
        Logger?.Error("CreateVideoThumbnail() is not implemented on this platform");
        // Returns the video bytes themselves rather than a thumbnail, so the caller receives the
        // full input.
        return video;
    }

    public byte[] CreateThumbnail(byte[] image, Int32 maxwidth, Int32 maxheight)
    {
        Logger?.Error("CreateThumbnail() is not implemented on this platform");
        return image;
    }

    /// <summary>
    /// Completes synchronously with null; the window, compression and constraints are ignored.
    /// </summary>
    public Task<ImageFile?> CapturePhotoAsync(TopLevel window, Int32? compression, Size? constraints)
    {
        Logger?.Error("CapturePhotoAsync() is not implemented on this platform");
        return Task.FromResult<ImageFile?>(null);
    }

    public Task<ImageFile?> PickPhotoAsync(TopLevel window, Int32? compression, Size? constraints)
    {
        Logger?.Error("PickPhotoAsync() is not implemented on this platform");
        return Task.FromResult<ImageFile?>(null);
    }

    public Task<ImageFile?> CaptureVideoAsync(TopLevel window)
    {
        Logger?.Error("CaptureVideoAsync() is not implemented on this platform");
        return Task.FromResult<ImageFile?>(null);
    }

    public Task<ImageFile?> PickVideoAsync(TopLevel window)
    {
        Logger?.Error("PickVideoAsync() is not implemented on this platform");
        return Task.FromResult<ImageFile?>(null);
    }

    /// <summary>
    /// Angle and quality are ignored, and the same array instance comes back unrotated.
    /// </summary>
    public byte[] RotateImage(byte[] image, float angle, Int32 quality = 100)
    {
        Logger?.Error("RotateImage() is not implemented on this platform");
        return image;
    }

    /// <summary>
    /// Constraints and quality are ignored, and the image comes back at its original size.
    /// </summary>
    public byte[] ScaleImage(byte[] image, Size? constraints, Int32 quality = 100)
    {
        Logger?.Error("ScaleImage() is not implemented on this platform");
        return image;
    }
}
