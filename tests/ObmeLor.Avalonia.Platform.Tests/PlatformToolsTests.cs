using System.Text;
using BluetoothLENet;
using ObmeLor.Avalonia.Platform.Desktop;
using SkiaSharp;
using Xunit;

namespace ObmeLor.Avalonia.Platform.Tests;

/// <summary>
/// The desktop services, registered as the desktop client's Program does, reached through PlatformTools.
/// </summary>
public class PlatformToolsTests
{
    /// <summary>
    /// A static constructor registers the services once, before any test in the class reaches
    /// PlatformTools.
    /// </summary>
    static PlatformToolsTests()
    {
        PlatformTools.Register<IPdfRenderer, Desktop_PdfRenderer>();
        PlatformTools.Register<IBluetooth, Desktop_Bluetooth>();
        PlatformTools.Register<IAppVersion, Desktop_AppVersion>();
        PlatformTools.Register<IImageTools, Desktop_ImageTools>();
        PlatformTools.Register<IPermissions, Desktop_Permissions>();
    }

    [Fact]
    public void PdfRendererTurnsAnImageIntoAPdfAndRendersItBack()
    {
        using var bitmap = new SKBitmap(200, 100);
        using (var canvas = new SKCanvas(bitmap))
            canvas.Clear(SKColors.Red);
        // A 200 by 100 image, all red.
        var png = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray();

        var renderer = PlatformTools.PdfRenderer;
        var pdf = renderer.ImageToPdf(png);
        // A PDF file ends in "%%EOF"; TrimEnd allows a line break after it.
        Assert.EndsWith("%%EOF", Encoding.ASCII.GetString(pdf).TrimEnd());

        Assert.Equal(1, renderer.PdfPageCount(pdf));
        // One image pixel becomes one point: 200 by 100 pixels give a 200 by 100 point page.
        Assert.Equal((200d, 100d), renderer.PdfPageSize(pdf, 0));
        // 144 dpi is twice the 72 points per inch of the page.
        using var page = SKBitmap.Decode(renderer.PdfToImage(pdf, 0, 144));
        // At 144 dpi the page is 400 by 200 pixels, so (200, 100) is its centre.
        Assert.Equal((400, 200, SKColors.Red), (page.Width, page.Height, page.GetPixel(200, 100)));
        // The right half of the page, 50 pixels wide, keeps the region's square shape.
        using var region = SKBitmap.Decode(renderer.PdfRegionToImage(pdf, 0, 0.5, 0, 0.5, 1, 50));
        Assert.Equal((50, 50), (region.Width, region.Height));

        // Three bytes with no PDF header are refused, and page index 1 is past the only page.
        var error = Assert.Throws<InvalidOperationException>(() => renderer.PdfPageCount([1, 2, 3]));
        Assert.Contains("not a PDF", error.Message);
        Assert.Throws<ArgumentOutOfRangeException>(() => renderer.PdfToImage(pdf, 1, 72));
    }

    [Fact]
    public async Task BluetoothFindsOnlyTheKeysInRangeAndReadsAndWritesThem()
    {
        var bluetooth = PlatformTools.Bluetooth;
        var changes = 0;
        bluetooth.Changed += (_, _) => changes++;
        // Nothing is in range yet, so the scan starts with an empty list.
        Assert.True(await bluetooth.StartScanningAsync(PlatformTools.DigitalKeyServiceId));
        Assert.Empty(bluetooth.Devices);

        var config = new BLECharacteristic(PlatformTools.DigitalKeyConfigId, "{}"u8.ToArray());
        // Of these three only Gate is kept: Speaker offers no key service, and Silent offers it
        // with no manufacturer data.
        BLE.InRange.Add(new BLEDevice("AA:BB", "Gate", [1], new BLEService(PlatformTools.DigitalKeyServiceId, config)));
        BLE.InRange.Add(new BLEDevice("CC:DD", "Speaker", [1]));
        BLE.InRange.Add(new BLEDevice("EE:FF", "Silent", [], new BLEService(PlatformTools.DigitalKeyServiceId)));

        var key = Assert.Single(bluetooth.Devices);
        Assert.Equal(("AA:BB", "Gate"), (key.ID, key.Name));
        Assert.Equal([1], key.ManufacturerData);
        // Changed fires as devices appear; the test asks only that it fired.
        Assert.True(changes > 0);

        using var connected = await bluetooth.Connect(key);
        Assert.NotNull(connected);
        Assert.Equal("{}", await connected.ReadStringAsync(PlatformTools.DigitalKeyServiceId, PlatformTools.DigitalKeyConfigId));
        // Gate has no control characteristic, so writing to it fails; the config write lands in
        // the characteristic's Value.
        Assert.False(await connected.WriteStringAsync(PlatformTools.DigitalKeyServiceId, PlatformTools.DigitalKeyControlId, "open"));
        Assert.True(await connected.WriteStringAsync(PlatformTools.DigitalKeyServiceId, PlatformTools.DigitalKeyConfigId, "{\"Name\":\"Gate 1\"}"));
        Assert.Equal("{\"Name\":\"Gate 1\"}", Encoding.UTF8.GetString(config.Value));
        Assert.True(await bluetooth.Disconnect(connected));

        // A key that has gone out of range leaves the list and cannot be connected.
        BLE.InRange.Clear();
        Assert.Empty(bluetooth.Devices);
        Assert.Null(await bluetooth.Connect(key));
    }

    [Fact]
    public void LoggerKeepsTodaysLogForTheSettingsView()
    {
        // ReadLog gives today's log, each entry tagged with its level, as "[ERR]" here.
        PlatformTools.Logger.LogError("Could not reach the server");
        Assert.Contains("[ERR] Could not reach the server", PlatformTools.Logger.ReadLog());
    }
}
