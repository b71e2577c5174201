/*
 * A module view model whose only own member is the fixed title "Bluetooth Keys"; everything else
 * is inherited from ModuleViewModel.
 */
using Avalonia.Controls;
using ObmeLor.Avalonia;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public class BluetoothDeviceListViewModel : ModuleViewModel
{
    public override string Title => "Bluetooth Keys";
}
