/*
 * Fallback camera control that creates no native control, so the host uses Avalonia's default
 * handle.
 */
using Avalonia.Platform;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform.Barcodes;

public class DefaultCameraViewControl : ICameraViewControl
{
    public Logger Logger { get; set; }

    public IPlatformHandle?
        CreateControl(CameraView view, IPlatformHandle parent) =>
        null;
}
