/*
 * Builds the list of nearby Bluetooth digital keys. Each scanned device is paired with the
 * equipment record whose ID appears among the device's advertised services, and the user can send
 * a relay command to a key or open its edit page. Activation subscribes to Bluetooth change events
 * and starts scanning, and deactivation undoes both. Change events, refreshes and the refresh menu
 * item all rebuild the Keys array through UpdateKeys. UpdateKeys skips the rebuild while the
 * shared bActive flag is set, which it is during equipment reloads and key commands.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Platform;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules
{

    public partial class DigitalKeyDisplay : ObservableObject
    {
        /// <summary>
        /// One row of the key list. The ObservableProperty attributes generate notifying properties
        /// such as Device and Status from these fields.
        /// </summary>
        [ObservableProperty] private IBluetoothDevice _device;
        [ObservableProperty] private Guid _id;
        [ObservableProperty] private string _code;
        [ObservableProperty] private string _description;
        [ObservableProperty] private byte[] _image;
        [ObservableProperty] private bool _active;
        [ObservableProperty] private bool _controlServiceID;
        /// <summary>
        /// For matched devices this holds the first manufacturer-data byte. It is null for
        /// unmatched devices and after Start clears it.
        /// </summary>
        [ObservableProperty] private byte? _status;
    }
    
    public partial class DigitalKeyListViewModel : ModuleViewModel
    {
        public override string Title => "Digital Keys";

        private readonly IImage _question;

        [ObservableProperty] private DigitalKeyDisplay[] _keys;
        [ObservableProperty] private EquipmentModel _equipment;

        public DigitalKeyListViewModel() : base()
        {
            
            _question =
                new global::Avalonia.Svg.Skia.SvgImage()
                {
                    // The resource URI is built from the assembly's own name, so the path resolves
                    // inside whichever assembly holds this type.
                    Source = global::Avalonia.Svg.Skia.SvgSource.Load("avares://" +
                                          typeof(DigitalKeyDisplay).Assembly.GetName().Name +
                                          "/Images/Lucide/circle-help.svg", null)
                };
            
            // Loads every Equipment record and caches it under a file name derived from
            // EquipmentShell.
            Equipment = new EquipmentModel(DataAccess, () => new Filter<Equipment>().All(),
                () => DefaultCacheFileName<EquipmentShell>());

            PrimaryMenu.Add(new AvaloniaMenuItem(Images.refresh, DoRefresh));
        }

        /// <summary>
        /// While true, UpdateKeys returns at once, so change events arriving mid-reload or
        /// mid-command do not replace Keys.
        /// </summary>
        private bool bActive = false;

        private async Task<bool> DoRefresh()
        {
            bActive = true;
            await Equipment.RefreshAsync(true);
            bActive = false;
            // The rebuild runs after the flag is cleared; otherwise it would return without using
            // the reloaded equipment.
            UpdateKeys();
            return true;
        }

        protected override async Task OnActivated()
        {
            bActive = true;
            PlatformTools.Bluetooth.Changed += BTChanged;
            // Scanning is filtered to devices advertising the digital key service.
            await PlatformTools.Bluetooth.StartScanningAsync(PlatformTools.DigitalKeyServiceId);
            await base.OnActivated();
        }

        protected override async Task OnDeactivated()
        {
            await PlatformTools.Bluetooth.StopScanningAsync();
            // Unsubscribing after scanning stops means no later event calls UpdateKeys.
            PlatformTools.Bluetooth.Changed -= BTChanged;
            await base.OnDeactivated();
        }

        private void BTChanged(object? sender, EventArgs args)
        {
            UpdateKeys();
        }
        
        private void UpdateKeys()
        {
            if (bActive)
                return;
            
            var keys = new List<DigitalKeyDisplay>();
            
            // ToArray copies the device collection, so iteration works on a snapshot.
            foreach(var device in PlatformTools.Bluetooth.Devices.ToArray())
            {
                // A device matches the first equipment whose ID is in its service list; the ==
                // true comparison treats a null device as no match.
                var equipment = Equipment.Items.FirstOrDefault(x => device?.AvailableServices.Contains(x.ID) == true);
                if(equipment is not null)
                    keys.Add(new DigitalKeyDisplay
                    {
                        Device = device,
                        Id = equipment!.ID,
                        Code = equipment.Code,
                        Description = equipment.Description,
                        Image = equipment.Thumbnail,
                        Status = device?.ManufacturerData?.FirstOrDefault()
                    });
                else
                {
                    // Unmatched devices get Guid.Empty, which Start uses to ignore them.
                    keys.Add(new DigitalKeyDisplay
                    {
                        Device = device,
                        Id = Guid.Empty,
                        Code = device?.Name ?? "PRS Digital Key",
                        Description = device?.ID ?? "Unknown ID", 
                        Status = null
                    });
                }
            }
            Console.WriteLine($"{DateTime.Now:hh:mm:ss} DigitalKeyListVideModel:Updating Keys ({keys.Count})");
            // Rows are sorted by Code, so unmatched devices appear by their Bluetooth name among
            // the equipment codes.
            Keys = keys.OrderBy(x=>x.Code).ToArray();
        }

        protected override async Task<TimeSpan> OnRefresh()
        {
            bActive = true;
            await Equipment.RefreshAsync(false);
            bActive = false;
            UpdateKeys();
            return TimeSpan.Zero;
        }

        [RelayCommand]
        private async Task Start(DigitalKeyDisplay shell)
        {
            // Keys without a matching equipment ID cannot be addressed, so no command is sent.
            if(shell.Id == Guid.Empty)
                return;
            bActive = true;
            using (var _connectedBluetoothDevice =
                   await PlatformTools.Bluetooth.Connect(shell.Device))
            {
                shell.Status = null;
                if (_connectedBluetoothDevice is not null)
                {
                    try
                    {
                        // A null manufacturer byte makes the comparison false. A first byte of 1
                        // sends Relay00 as 0, while a byte of 0 or no data sends -1; every other
                        // relay is sent as 0.
                        var status = _connectedBluetoothDevice.ManufacturerData?.FirstOrDefault() > 0;

                        var digitalKeyControl = Serialization.Serialize(new Dictionary<string, long>()
                        {
                            {"Relay00", status ? 0 : -1}, 
                            {"Relay01", 0L}, 
                            {"Relay02", 0L}, 
                            {"Relay03", 0L}, 
                            {"Relay4", 0L}, 
                            {"Relay05", 0L}, 
                        });
                        // The equipment ID selects the service and DigitalKeyControlId the value
                        // written.
                        await _connectedBluetoothDevice.WriteStringAsync(shell.Id, PlatformTools.DigitalKeyControlId,
                            digitalKeyControl);
                        // Holds the connection one second after the write before disconnecting.
                        await Task.Delay(1000);
                    }
                    catch (Exception ex)
                    {
                        // The error is logged rather than rethrown, so the disconnect below still
                        // runs.
                        Logger.Send(ObmeLor.Core.LogType.Error, "", ex.Message);
                    }
                    await PlatformTools.Bluetooth.Disconnect(_connectedBluetoothDevice);
                    // Raises a change on Keys so bound views re-read the row whose Status was
                    // cleared.
                    OnPropertyChanged(nameof(Keys));
                }
                // The flag is cleared inside the using block, before the connection object is
                // disposed.
                bActive = false;
            }
            
        }

        [RelayCommand]
        private void Configure(DigitalKeyDisplay shell)
        {
            // The edit page receives the row's device and the shared equipment model.
            Navigation.Navigate<DigitalKeyEditViewModel>(model =>
            {
                model.Device = shell.Device;
                model.Equipment = Equipment;
            });
        }
    }
}
