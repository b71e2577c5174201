/*
 * Video document source that checks camera permission and records a video through the platform
 * image tools. Its options class only binds the options type to this source.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using ObmeLor.Avalonia.Platform;

namespace ObmeLor.Avalonia;

public class MobileDocumentVideoOptions : MobileVideoOptions<MobileDocumentVideoSource>;

public class MobileDocumentVideoSource(MobileDocumentVideoOptions options) 
    : MobileVideoSource<MobileDocumentVideoSource, MobileDocumentVideoOptions>(options)
{
    protected override async Task<bool> IsEnabled() => await PlatformTools.Permissions.IsPermitted(Permission.Camera);
    protected override async Task<ImageFile> Capture(TopLevel window) => await PlatformTools.ImageTools.CaptureVideoAsync(window);
}
