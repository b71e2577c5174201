/*
 * Returns an empty device id after logging that the lookup is not implemented on this platform.
 */
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

public class DefaultDeviceId : IDeviceId
{
    public Logger? Logger { get; set; }
    public string GetDeviceId()
    {
        Logger?.Error("GetDeviceId() is not implemented on this platform");
        return "";
    }
}
