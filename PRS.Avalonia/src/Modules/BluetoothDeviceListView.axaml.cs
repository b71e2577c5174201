/*
 * Code-behind for a user control whose constructor only loads its markup, plus an event-argument
 * class that carries one selected Bluetooth device.
 */
using Avalonia.Controls;
using ObmeLor.Avalonia.Platform;

namespace PRS.Avalonia.Modules;

public partial class BluetoothDeviceListView : UserControl
{
    public BluetoothDeviceListView()
    {
        InitializeComponent();
    }
    
}

public class BluetoothDeviceSelectedEventArgs
{
    public BluetoothDeviceSelectedEventArgs(IBluetoothDevice device)
    {
        Device = device;
    }
    
    public IBluetoothDevice Device { get; private set; }
}
