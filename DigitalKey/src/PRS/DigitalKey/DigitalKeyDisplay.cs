/*
 * Holds one digital key's display state as observable fields. CommunityToolkit generates a public
 * property for each field that raises change notifications, so bound views update when a value is
 * set.
 */
using System;

using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia.Platform;

namespace PRS.DigitalKey;

public partial class DigitalKeyDisplay : ObservableObject
{
    [ObservableProperty] private IBluetoothDevice _device;
    [ObservableProperty] private Guid _id;
    [ObservableProperty] private string _code;
    [ObservableProperty] private string _description;
    [ObservableProperty] private byte[]? _image;
    [ObservableProperty] private bool _controlServiceID;
    [ObservableProperty] private bool _active;
    [ObservableProperty] private DateTime _unlockedUntil;
    /// <summary>
    /// Nullable, so "no status" is distinct from every byte value.
    /// </summary>
    [ObservableProperty] private byte? _status;
}
