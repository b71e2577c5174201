using Avalonia.Platform;

namespace ObmeLor.Avalonia.Platform.Barcodes;

public enum CameraFacing { Back, Front }

public enum CaptureQuality
{
    Low,
    Medium,
    High,
    Highest
}

/// <summary>
/// Implemented per platform to supply the native camera view hosted inside a CameraView.
/// </summary>
public interface ICameraViewControl : ILoggable
{
    // avalonia will take this handle, and add it as a child of the view window
    IPlatformHandle CreateControl(CameraView view, IPlatformHandle parent);
}
