/*
 * Platform contract that returns this device's identifier as a string.
 */
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

public interface IDeviceId : ILoggable
{
    string GetDeviceId();
}
