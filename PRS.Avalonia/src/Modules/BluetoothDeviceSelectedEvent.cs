/*
 * Declares the handler signature raised when a Bluetooth device is selected.
 */
namespace PRS.Avalonia.Modules;

public delegate void BluetoothDeviceSelectedEvent(object sender, BluetoothDeviceSelectedEventArgs args);
