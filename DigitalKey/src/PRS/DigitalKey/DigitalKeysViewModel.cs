/*
 * Lists nearby Bluetooth key devices and lets the user operate one. While the screen is active it
 * scans for the digital-key service and rebuilds its sorted list on each Bluetooth change. Start
 * connects to the chosen device. If no unexpired authorisation is stored for its service id, Start
 * reads a JSON config from the device and shows a code popup, and a non-empty code records a
 * one-hour authorisation in encrypted local settings. Once authorised, it writes relay JSON to the
 * control characteristic and then disconnects. The bActive flag suppresses list rebuilds in the
 * meantime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRIVOTO.DigitalKey;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PRS.DigitalKey
{
    public partial class DigitalKeysViewModel : ViewModelBase
    {
        private DigitalKeySettings _settings;
        /// <summary>
        /// True while Start runs, so UpdateKeys leaves the list untouched during a connection.
        /// </summary>
        private bool bActive;
        private IConnectedBluetoothDevice _connectedBluetoothDevice;
        
        [ObservableProperty] private CoreObservableCollection<DigitalKeyDisplay> _keys = new();

        /// <summary>
        /// Its bytes key both the load in the constructor and the save in Start, so both must use
        /// the same value.
        /// </summary>
        private Guid _secret = Guid.Parse("00000000-0000-0000-0000-000000000000");
        
        public DigitalKeysViewModel()
        {
            _settings = new EncryptedLocalConfiguration<DigitalKeySettings>(_secret.ToByteArray(),"").Load();            
            BackButtonVisible = false;
        }

        protected override async Task OnActivated()
        {
            // The subscription is removed in OnDeactivated, so every activation needs a matching
            // deactivation or the handler would run twice.
            PlatformTools.Bluetooth.Changed += BTChanged;
            
            if (await PlatformTools.Bluetooth.IsAvailable())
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
            UpdateKeys();
        }
        
        private void UpdateKeys()
        {
            if (bActive) return;
            
            List<DigitalKeyDisplay> Shells = new List<DigitalKeyDisplay>();
            // The device list is copied before iterating so that changes during the loop do not
            // disturb enumeration.
            foreach (var data in PlatformTools.Bluetooth.Devices.ToArray())
            {
                if (data == null) continue;
                // Devices advertising no service are left out, and the first service id becomes
                // the key's Id, used both for the authorisation lookup and as the write target.
                if (data.AvailableServices.Any())
                {
                    Guid serviceid = data.AvailableServices.First();
                    // Status is the last manufacturer byte, or null if there is none, and
                    // UnlockedUntil falls back to DateTime.MinValue when no authorisation is
                    // stored.
                    Shells.Add(new DigitalKeyDisplay
                    {
                        Device = data,
                        Id= serviceid,
                        Code = data.Name,
                        Status = data.ManufacturerData?.LastOrDefault(),
                        UnlockedUntil = _settings.Authorisations.TryGetValue(serviceid, out var unlockeduntil) ? unlockeduntil : DateTime.MinValue,
                    });
                }
            }

            Keys.ReplaceRange(Shells.OrderBy(x => x.Code));
        }

        [RelayCommand]
        private async Task Start(DigitalKeyDisplay shell)
        {
            // An empty id means there is no service to address, so nothing happens and bActive is
            // not set.
            if (shell.Id == Guid.Empty) return;
               
            bActive = true;
            _connectedBluetoothDevice = await PlatformTools.Bluetooth.Connect(shell.Device);
            // A failed connect skips straight to clearing bActive.
            if (_connectedBluetoothDevice != null)
            {
                shell.Active = true;
                try
                {
                    // Authorisation needs a stored expiry later than the current local time.
                    var authorised = _settings.Authorisations.TryGetValue(shell.Id, out var unlockeduntil) && unlockeduntil > DateTime.Now;
                    if (!authorised)
                    {
                        var json = await _connectedBluetoothDevice.ReadStringAsync(PlatformTools.DigitalKeyServiceId,
                            PlatformTools.DigitalKeyConfigId);
                        var config = Serialization.Deserialize<Dictionary<string, string>>(json, false) ??
                                     new Dictionary<string, string>
                                     {
                                         { "warning", "(No Information Available)" },
                                         { "contact", "(Not Available)" }
                                     };
                        var code = await Navigation.Popup<CodePopupViewModel, string>(model =>
                        {
                            model.Deviceid = shell.Id;
                            model.Warning = config["warning"];
                            model.Contact = config["contact"];
                        });
                        // A null or empty code, as from a cancelled popup, leaves the key
                        // unauthorised and writes nothing to it.
                        if (!string.IsNullOrEmpty(code))
                        {
                            // For example, a code entered at 14:00 grants access until 15:00, and
                            // the settings are saved at once so the grant survives a restart.
                            _settings.Authorisations[shell.Id] = DateTime.Now.AddHours(1);
                            new EncryptedLocalConfiguration<DigitalKeySettings>(_secret.ToByteArray(),"").Save(_settings);
                            shell.UnlockedUntil = _settings.Authorisations[shell.Id];                            
                            authorised = true;
                        }
                    }

                    if (authorised)
                    {
                        // Relay00 becomes -1 only when the last known status is 0, and every other
                        // relay is sent as 0.
                        var newdata = new Dictionary<string, long>
                        {
                            { "Relay00", shell.Status == 0 ? -1 : 0 },
                            { "Relay01", 0 },
                            { "Relay02", 0 },
                            { "Relay03", 0 },
                            { "Relay4", 0 },
                            { "Relay05", 0 },
                        };                        
                        var newjson = Serialization.Serialize(newdata, false);
                        // The write goes to the key's own service id, while the config read above
                        // uses the shared digital-key service id.
                        await _connectedBluetoothDevice.WriteStringAsync(shell.Id, PlatformTools.DigitalKeyControlId, newjson);
                        // The status is set locally to 63 without being read back. A first press
                        // with status 0 sends -1, and the next press sees 63 and sends 0.
                        shell.Status =  0b111111;
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged, and execution continues to the disconnect below.
                    Logger.Send(ObmeLor.Core.LogType.Error, "", ex.Message);
                }
                
                // Runs both after success and after a caught failure, releasing the connection and
                // clearing the busy marker.
                await PlatformTools.Bluetooth.Disconnect(_connectedBluetoothDevice);
                _connectedBluetoothDevice.Dispose();
                _connectedBluetoothDevice = null;
                shell.Active = false;
            }

            bActive = false;
        }
    }
}
