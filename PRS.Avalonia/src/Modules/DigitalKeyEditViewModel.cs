/*
 * Reads and writes a Bluetooth digital key's settings as a JSON dictionary of name, warning,
 * contact and id. The key is connected when the view activates and disconnected when it
 * deactivates. Refresh reads those settings from the key's config characteristic into the view and
 * picks the equipment item whose ID matches the stored id. Saving writes the selected item's code
 * and ID with the edited text, and resetting writes fixed defaults; both then navigate back.
 * Picking an item also updates the static shell used by the selection colour converter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules;

public partial class DigitalKeyEditViewModel : ModuleViewModel
{
    public override string Title => "Digital Key Details";


    [ObservableProperty] 
    private EquipmentModel _equipment;
    [ObservableProperty] 
    private EquipmentShell _selectedEquipment;
    [ObservableProperty] 
    private IBluetoothDevice _device;
    [ObservableProperty] 
    private IConnectedBluetoothDevice? _connectedDevice;
    [ObservableProperty] 
    private string _warning;
    [ObservableProperty]
    private string _contact;
    
    public DigitalKeyEditViewModel()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.tick, SaveAndReturn));
    }

    protected override async Task OnActivated()
    {
        // The result may be null, which is why the save, refresh and reset paths each check
        // ConnectedDevice before using it.
        ConnectedDevice = await PlatformTools.Bluetooth.Connect(Device);
        await base.OnActivated();
    }

    protected override async Task OnDeactivated()
    {
        // Skipped when the connect on activation gave no device.
        if (ConnectedDevice != null)
            await PlatformTools.Bluetooth.Disconnect(ConnectedDevice);
        await base.OnDeactivated();
    }
    
    private async Task<bool> SaveAndReturn()
    {
        // With no selected item or no connection, nothing is written, the view stays open, and the
        // menu action gets false.
        if (SelectedEquipment == null || ConnectedDevice == null)
            return false;
        
        var json = Serialization.Serialize(new Dictionary<string, string>()
        {
            { "name", SelectedEquipment.Code },
            { "warning", Warning },
            { "contact", Contact },
            { "id", SelectedEquipment.ID.ToString() }
        });
        
        await ConnectedDevice.WriteStringAsync(PlatformTools.DigitalKeyServiceId, PlatformTools.DigitalKeyConfigId,
            json);
        // Runs only after the write has been awaited, so the view closes once the key has taken
        // the new settings.
        Navigation.Back();

        return true;
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        if (ConnectedDevice is not null)
        {
            var result = await ConnectedDevice.ReadStringAsync(PlatformTools.DigitalKeyServiceId,
                PlatformTools.DigitalKeyConfigId);
            var dict = Serialization.Deserialize<Dictionary<string, string>>(result);
            if (dict is not null)
            {
                // The dictionary is indexed directly, so the key's JSON must hold the warning,
                // contact and id entries.
                Warning = dict["warning"];
                Contact = dict["contact"];
                // An id that does not parse as a Guid leaves the current selection unchanged.
                if (Guid.TryParse(dict["id"], out Guid id))
                {
                    // Matches the key's stored id against each item's ID; no match leaves
                    // the selection null.
                    SelectedEquipment = Equipment.Items.FirstOrDefault(x => x.ID == id);
                }
            }
        }
        return TimeSpan.Zero;
    }
    
    [RelayCommand]
    private void SelectEquipment(EquipmentShell shell)
    {
        SelectedEquipment = shell;
        // The converter compares each item against this static shell, so it is set before
        // Equipment is refreshed.
        SelectedEquipmentColorConverter.SelectedShell = shell;
        Equipment.Refresh();
    }

    [RelayCommand]
    private async Task ResetDevice()
    {
        if (ConnectedDevice == null)
            return;
        // The empty Guid as id means a later refresh finds no item with that ID, unless an item's
        // ID is itself empty, so the selection becomes null.
        var json = Serialization.Serialize(new Dictionary<string, string>()
        {
            { "name", "PRS Digital Key" },
            { "warning", "(No information available)" },
            { "contact", "(Not available)" },
            { "id", Guid.Empty.ToString() }
        });
        await ConnectedDevice.WriteStringAsync(PlatformTools.DigitalKeyServiceId, PlatformTools.DigitalKeyConfigId,
            json);
        Navigation.Back();
    }
}
