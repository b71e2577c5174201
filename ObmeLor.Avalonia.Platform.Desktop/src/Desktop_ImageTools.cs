/*
 * Provides desktop image and video services by picking files only. Capture and pick calls both
 * open the system file picker through PickMediaFile and return the chosen file's name and bytes
 * unchanged, ignoring the compression and size constraints passed in. The thumbnail, rotate and
 * scale methods log an error through Logger and return their input bytes, so callers receive the
 * original data.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using global::Avalonia.Controls;
using global::Avalonia.Media.Imaging;
using global::Avalonia.Platform.Storage;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform.Desktop;

public class Desktop_ImageTools: IImageTools
{
    public Logger? Logger { get; set; } = null;

    /// <summary>
    /// Filter for the video picker. Each platform uses the list it understands: filename patterns,
    /// Apple type identifiers or MIME types.
    /// </summary>
    private FilePickerFileType VideoFiles = new("Video File")
    {
        Patterns = new[] { "*.mpeg", "*.avi", "*.mov", "*.mkv", "*mp4" },
        AppleUniformTypeIdentifiers = new[] { "public.movie" },
        MimeTypes = new[] { "video/mp4", "video/quicktime", "video/webm", "video/avi", "video/mpeg" }
    };
    
    public byte[] CreateVideoThumbnail(byte[] video, int maxwidth, int maxheight)
    {
        Logger?.Error("CreateVideoThumbnail() is not implemented on this platform");
        return video;
    }

    public byte[]? CreateThumbnail(byte[] image, int maxwidth, int maxheight)
    {
        Logger?.Error("CreateThumbnail() is not implemented on this platform");
        return image;
    }


    public async Task<ImageFile?> CapturePhotoAsync(TopLevel window, int? compression, Size? constraints)
    {
         // No camera is involved; capturing opens the same file dialog as picking.
         return await PickPhotoAsync(window, compression, constraints);
    }

    public async Task<ImageFile?> PickPhotoAsync(TopLevel window, int? compression, Size? constraints)
    {
        return await PickMediaFile(window, "Select Image", WellKnownFolder.Pictures, new[]{FilePickerFileTypes.ImageAll});
    }

    public async Task<ImageFile?> CaptureVideoAsync(TopLevel window)
    {
        return await PickVideoAsync(window);
    }

    public async Task<ImageFile?> PickVideoAsync(TopLevel window)
    {
        return await PickMediaFile(window, "Select Video", WellKnownFolder.Videos,
            new[] { VideoFiles });
    }
    
    private static async Task<ImageFile?> PickMediaFile(TopLevel window, string caption, WellKnownFolder folder, FilePickerFileType[] filters)
    {
        // The folder can be null when the platform cannot resolve it, and the picker then opens at
        // its own default location.
        var folderpath = await window.StorageProvider.TryGetWellKnownFolderAsync(folder);
        var all = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = caption,
            FileTypeFilter = filters,
            AllowMultiple = false,
            SuggestedStartLocation = folderpath
        });

        var first = all.FirstOrDefault();
        // Cancelling the dialog leaves the result list empty, so null is returned.
        if (first == null) return null;
        
        // The chosen file is copied whole into memory, so a large video is held as one byte array.
        using var ms = new MemoryStream();
        await using (var stream = await first.OpenReadAsync())
        {
            await stream.CopyToAsync(ms);
        }
        // ToArray returns only the copied bytes, without unused capacity.
        return new ImageFile(first.Name, ms.ToArray());
        
    }


    private async Task<ImageFile?> ProcessFile(string filename, byte[] data, int? compression, Size? constraints)
    {
        return new ImageFile(filename, data);
    }

    public byte[] RotateImage(byte[] image, float angle, int quality = 100)
    {
        Logger?.Error("RotateImage() is not implemented on this platform");
        return image;
    }

    public byte[] ScaleImage(byte[] image, Size? constraints, int quality = 100)
    {
        Logger?.Error("ScaleImage() is not implemented on this platform");
        return image;
    }

}
