/*
 * Video document source that checks video library permission and lets the user pick an existing
 * video through the platform image tools. It keeps the base behaviour of leaving documents
 * unchanged after capture.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using ObmeLor.Avalonia.Platform;

namespace ObmeLor.Avalonia;

public class MobileDocumentVideoLibraryOptions : MobileVideoOptions<MobileDocumentVideoLibrarySource>;

public class MobileDocumentVideoLibrarySource(MobileDocumentVideoLibraryOptions options) 
    : MobileVideoSource<MobileDocumentVideoLibrarySource, MobileDocumentVideoLibraryOptions>(options)
{
    /// <summary>
    /// Names the library in the Settings prompt that EnsurePermitted shows when access is off.
    /// </summary>
    protected override string PermissionName => "Video library";

    protected override async Task<bool> IsEnabled()
    {
        return await PlatformTools.Permissions.IsPermitted(Permission.VideoLibrary);
    }

    protected override async Task<ImageFile> Capture(TopLevel window)
        => await PlatformTools.ImageTools.PickVideoAsync(window);
}
