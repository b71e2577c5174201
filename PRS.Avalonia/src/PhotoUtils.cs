using ObmeLor.Avalonia;

namespace PRS.Avalonia;

/// <summary>
/// The options every photo taken or picked in this client is read with: plain images, no PDF.
/// </summary>
public static class PhotoUtils
{
    public static MobileDocumentCameraOptions CreateCameraOptions() => new() { PDF = false };

    public static MobileDocumentPhotoLibraryOptions CreatePhotoLibraryOptions() => new() { PDF = false };
}
