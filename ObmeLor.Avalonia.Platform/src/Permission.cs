/*
 * Lists the device permission kinds known to the platform layer.
 */
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

public enum Permission
{
    Camera = 0,
    PhotoLibrary = 1,
    VideoLibrary = 2,
    Geolocation = 3,
    StorageRead = 4,
    StorageWrite = 5,
    Phone = 6,
    BackgroundLocation = 7,
    /// <summary>
    /// Alias with the same value as Camera.
    /// </summary>
    Cameras = Camera
}
