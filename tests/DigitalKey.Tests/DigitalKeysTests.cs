using System.Text;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BluetoothLENet;
using BRIVOTO.DigitalKey;
using DialogHostAvalonia;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Avalonia.Platform.Desktop;
using ObmeLor.Core;
using PRS.DigitalKey;
using Xunit;

namespace DigitalKey.Tests;

/// <summary>
/// The key list and the unlock popup in the program's main window, on a headless platform, with
/// keys that the Bluetooth stand-in puts in range.
/// </summary>
public class DigitalKeysTests
{
    [Fact]
    public async Task KeyInRangeIsListedAndOnlyItsCodeWritesTheRelayCommandToIt()
    {
        // The remembered unlocks are kept in a folder of this test's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        PlatformTools.Register<IBluetooth, Desktop_Bluetooth>();
        using var session = HeadlessUnitTestSession.StartNew(typeof(App));
        var written = await session.Dispatch(async () =>
        {
            var config = new BLECharacteristic(PlatformTools.DigitalKeyConfigId,
                """{"warning":"Opens onto the road","contact":"Site office"}"""u8.ToArray());
            var control = new BLECharacteristic(PlatformTools.DigitalKeyControlId);
            BLE.InRange.Add(new BLEDevice("AA:BB", "Gate 1", [0, 1],
                new BLEService(PlatformTools.DigitalKeyServiceId, config, control)));
            BLE.InRange.Add(new BLEDevice("CC:DD", "Gate 2", [0], new BLEService(PlatformTools.DigitalKeyServiceId)));

            var main = new MainViewModel();
            var window = new MainWindow { DataContext = main };
            window.Show();
            var keys = Assert.IsType<DigitalKeysViewModel>(main.Content);
            Assert.Equal(["Gate 1", "Gate 2"], keys.Keys.Select(x => x.Code));
            var key = keys.Keys[0];
            Assert.Equal((PlatformTools.DigitalKeyServiceId, (byte?)1), (key.Id, key.Status));
            Assert.Single(window.GetVisualDescendants().OfType<DigitalKeysView>());

            var start = keys.StartCommand.ExecuteAsync(key);
            var popup = Assert.IsType<CodePopupViewModel>(DialogHost.GetDialogSession()?.Content);
            Assert.Equal(("Opens onto the road", "Site office"), (popup.Warning, popup.Contact));
            Dispatcher.UIThread.RunJobs();
            Assert.Same(popup, Assert.Single(window.GetVisualDescendants().OfType<CodePopupView>()).DataContext);

            // Codes are six digits long, so four can never pass: the popup clears them and stays.
            foreach (var digit in "1234")
                popup.AddCharCommand.Execute(digit.ToString());
            popup.LoginCommand.Execute(null);
            Assert.Equal(("", false, false), (popup.Pin, popup.Char1, popup.IsClosed));
            Assert.True(DialogHost.IsDialogOpen());
            Assert.Empty(control.Value);

            // A click away closes the popup with no code.
            DialogHost.GetDialogSession()!.Close();
            await start;
            Assert.Equal((DateTime.MinValue, (byte?)1, false), (key.UnlockedUntil, key.Status, key.Active));

            // A key that gives no configuration still asks for its code, with placeholders.
            start = keys.StartCommand.ExecuteAsync(keys.Keys[1]);
            popup = Assert.IsType<CodePopupViewModel>(DialogHost.GetDialogSession()?.Content);
            Assert.Equal(("(No Information Available)", "(Not Available)"), (popup.Warning, popup.Contact));
            DialogHost.GetDialogSession()!.Close();
            await start;

            // The code of the key's identity unlocks it and writes the relay command.
            start = keys.StartCommand.ExecuteAsync(key);
            popup = Assert.IsType<CodePopupViewModel>(DialogHost.GetDialogSession()?.Content);
            foreach (var digit in Authenticator.GenerateGoogleAuthenticatorCode(key.Id.ToByteArray()))
                popup.AddCharCommand.Execute(digit.ToString());
            popup.LoginCommand.Execute(null);
            Assert.True(popup.IsClosed);
            await start;
            return Encoding.UTF8.GetString(control.Value);
        }, CancellationToken.None);
        Assert.Equal("""{"Relay00":0,"Relay01":0,"Relay02":0,"Relay03":0,"Relay4":0,"Relay05":0}""", written);
    }
}
