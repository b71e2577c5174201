/*
 * Supplies camera capture as a document source. Its options add nothing to the shared image
 * options. The source is enabled only when camera permission is granted, and captures through the
 * image tools with the chosen compression and size constraints.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;

namespace ObmeLor.Avalonia;

public class MobileDocumentCameraOptions : MobileImageOptions<MobileDocumentCameraSource>
{
}

public class MobileDocumentCameraSource : MobileImageSource<MobileDocumentCameraSource, MobileDocumentCameraOptions>
{
    public MobileDocumentCameraSource(MobileDocumentCameraOptions options) : base(options)
    {
    }

    protected override async Task<bool> IsEnabled()
    {
        return await PlatformTools.Permissions.IsPermitted(Permission.Camera);
    }

    protected override async Task<ImageFile?> Capture(TopLevel window)
    {
        return await PlatformTools.ImageTools.CapturePhotoAsync(window,
            Options.Compression,
            Options.Constraints);
    }
}
