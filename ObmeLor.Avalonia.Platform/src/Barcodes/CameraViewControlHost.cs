/*
 * Supplies the native handle for a camera view: when hosted directly inside a CameraView it asks
 * the registered camera control service, and otherwise, or when that returns null, it uses
 * Avalonia's default handle.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using PropertyChanged;

namespace ObmeLor.Avalonia.Platform.Barcodes;

[DoNotNotify]
internal class CameraViewControlHost : NativeControlHost
{
    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        if (Parent is CameraView view)
        {
            return PlatformTools.CameraViewControl.CreateControl(view, parent) ??
                   base.CreateNativeControlCore(parent);
        }

        return base.CreateNativeControlCore(parent);
    }
}
