/*
 * Decides whether each equipment item is in Bluetooth range and lets the user open an item or
 * briefly trigger it over Bluetooth. The view model fills the converter's shared static device
 * array. While active, it listens for Bluetooth changes and scans for the digital key service.
 * Each change copies the device list into Devices and the converter, then re-runs the equipment
 * search. StartEquipment connects to the matching device, writes a JSON relay map, waits, then
 * disconnects, with bActive blocking device updates meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules
{
    public class EquipmentInRangeVisibilityConverter : AbstractConverter<EquipmentShell, bool>
    {
        /// <summary>
        /// Static, so it is shared by every converter instance; it stays empty until the first
        /// update, so every item converts to false.
        /// </summary>
        public static IBluetoothDevice[] AvailableDevices = Array.Empty<IBluetoothDevice>();

        protected override bool Convert(EquipmentShell? value, object? parameter = null)
        {
#pragma warning disable CS8602
            // Example: if one device advertises services {A, B} and the shell's ID is B, this
            // gives true; a null shell gives false.
            return value != null ? AvailableDevices.FirstOrDefault(x => x.AvailableServices.Contains(value.ID)) != null : false;
#pragma warning restore CS8602
        }
    }

    public partial class EquipmentListViewModel : ModuleViewModel
    {
        [ObservableProperty] public partial EquipmentModel Equipment { get; set; }

        public override string Title => "Equipment List";

        [ObservableProperty] private IBluetoothDevice[] _devices = Array.Empty<IBluetoothDevice>();

        /// <summary>
        /// True while StartEquipment holds a connection; UpdateDevices ignores Bluetooth changes
        /// during that time.
        /// </summary>
        bool bActive = false;
        IConnectedBluetoothDevice? _connectedDevice;

        public EquipmentListViewModel() : base()
        {
            // The model loads all Equipment records through an unrestricted filter and caches them
            // under the default cache file name for EquipmentShell.
            Equipment = new EquipmentModel(DataAccess,
                () => new Filter<Equipment>().All(),
                () => DefaultCacheFileName<EquipmentShell>());
        }

        protected override async Task OnActivated()
        {
            // Subscribing before scanning starts means changes raised as soon as scanning begins
            // are handled.
            PlatformTools.Bluetooth.Changed += BTChanged;
            
            await PlatformTools.Bluetooth.StartScanningAsync(PlatformTools.DigitalKeyServiceId);
            
            await base.OnActivated();
        }

        protected override async Task OnDeactivated()
        {
            PlatformTools.Bluetooth.Changed -= BTChanged;
            
            await PlatformTools.Bluetooth.StopScanningAsync();
            
            await base.OnDeactivated();
        }

        private void BTChanged(object sender, EventArgs args)
        {
            UpdateDevices(PlatformTools.Bluetooth.Devices);
        }

        private void UpdateDevices(IEnumerable<IBluetoothDevice> devices)
        {
            if (bActive)
                return;
            // ToArray takes a snapshot, so later changes to the source do not alter Devices.
            Devices = devices.ToArray();
            EquipmentInRangeVisibilityConverter.AvailableDevices = Devices;
            // Runs after the converter's array is replaced, so the search uses the new device set.
            Equipment.Search();
        }

        protected override async Task<TimeSpan> OnRefresh()
        {
            await Equipment.RefreshAsync(true);
            StartScanning();
            return TimeSpan.Zero;
        }

        void StartScanning()
        {
        }

        [RelayCommand]
        private void SelectEquipment(EquipmentShell? shell)
        {
            // The selected shell, which may be null, is handed to the details view model's Shell
            // property.
            Navigation.Navigate<EquipmentDetailsViewModel>(model => model.Shell = shell);
        }
        
        [RelayCommand]
        async Task StartEquipment(EquipmentShell? shell)
        {
            // Picks the first device advertising the shell's ID as a service; with no match the
            // method returns before bActive is set.
            var device = Devices.FirstOrDefault(x => x.AvailableServices.Contains(shell.ID));
            if (device == null)
                return;
            // Set before the connect await so device-list changes during the connection are
            // ignored.
            bActive = true;
            _connectedDevice = await PlatformTools.Bluetooth.Connect(device);
            if (_connectedDevice != null)
            {
                try
                {
                    // Tag is true while the connection is open and reset to null after
                    // disconnecting.
                    shell.Tag = true;
                    
#pragma warning disable CS0618 // Type or member is obsolete
                    var json = Serialization.Serialize(new System.Collections.Generic.Dictionary<string, long>()
#pragma warning restore CS0618 // Type or member is obsolete
                    {
                        { "Relay00", 15000 },
                        { "Relay01", 0 },
                        { "Relay02", 0 },
                        { "Relay03", 0 },
                        { "Relay4", 0 },
                        { "Relay05", 0 },
                    });
                    // The JSON is written to the DigitalKeyControlId characteristic within the
                    // service named by the shell's ID.
                    await _connectedDevice.WriteStringAsync(shell.ID, PlatformTools.DigitalKeyControlId, json);

                    // Keeps the connection open for 15000 ms before disconnecting.
                    await Task.Delay(15000);
                }
                catch (Exception e)
                {
                    // Only the exception message is logged, and the disconnect below still runs.
                    Logger.Send(ObmeLor.Core.LogType.Error, "", e.Message);
                }

                await PlatformTools.Bluetooth.Disconnect(_connectedDevice);
                _connectedDevice.Dispose();
                _connectedDevice = null;
                shell.Tag = null;
            }
            bActive = false;
        }
        
        [RelayCommand]
        async Task EquipmentStopped(EquipmentShell? shell)
        {
            // Disconnects without disposing or clearing _connectedDevice, and releases the update
            // block.
            if (_connectedDevice != null)
                await PlatformTools.Bluetooth.Disconnect(_connectedDevice);
            bActive = false;
        }

    }
}
