using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

/// <summary>
/// Platform image operations. Default interface members give every implementation a fallback
/// without extra code.
/// </summary>
public interface IImageTools : ILoggable
{
    public byte[] CreateVideoThumbnail(byte[] video, Int32 maxwidth, Int32 maxheight);

    public byte[] CreateThumbnail(byte[] image, Int32 maxwidth, Int32 maxheight);

    /// <param name="window">Parent window - may be null for Mobile</param>
    Task<ImageFile?> CapturePhotoAsync(TopLevel window, Int32? compression, System.Drawing.Size? constraints);

    /// <param name="window">Parent window - may be null for Mobile</param>
    Task<ImageFile?> PickPhotoAsync(TopLevel window, Int32? compression, System.Drawing.Size? constraints);
    /// <summary>
    /// The default ignores the limit and picks at most one photo through PickPhotoAsync; an empty
    /// array means nothing was picked.
    /// </summary>
    public async Task<ImageFile[]> PickPhotosAsync(TopLevel window, Int32? compression, System.Drawing.Size? constraints, Int32 limit = 0)
    {
        var file = await PickPhotoAsync(window, compression, constraints);
        // Returns an empty array rather than null, so callers can always enumerate the result.
        return file == null ? Array.Empty<ImageFile>() : [file];
    }

    /// <param name="window">Parent window - may be null for Mobile</param>
    Task<ImageFile?> CaptureVideoAsync(TopLevel window);

    /// <param name="window">Parent window - may be null for Mobile</param>
    Task<ImageFile?> PickVideoAsync(TopLevel window);

    Byte[] RotateImage(Byte[] image, Single angle, Int32 quality = 100);
    Byte[] ScaleImage(Byte[] image, System.Drawing.Size? constraints, Int32 quality = 100);
}
