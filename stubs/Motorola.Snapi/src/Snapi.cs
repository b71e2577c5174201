// Plain stand-in for Motorola.Snapi (not served), the driver API of a USB barcode scanner: the
// members PrivaTor's scanning screens call. This machine has no scanner, so the manager opens,
// finds no devices and never raises DataReceived.
using Motorola.Snapi.Constants.Enums;
using Motorola.Snapi.DeviceManagement;
using Motorola.Snapi.EventArguments;
using Motorola.Snapi.Interfaces;

namespace Motorola.Snapi
{
    public interface IMotorolaBarcodeScanner
    {
        ScannerInfo Info { get; }
        IScannerActions Actions { get; }
    }

    public sealed class BarcodeScannerManager
    {
        public static BarcodeScannerManager Instance { get; } = new();

        private readonly List<IMotorolaBarcodeScanner> _devices = new();

        private BarcodeScannerManager() { }

        public event EventHandler<BarcodeScanEventArgs>? DataReceived;

        public bool IsOpen { get; private set; }

        public bool Open()
        {
            IsOpen = true;
            return IsOpen;
        }

        public void Close()
        {
            IsOpen = false;
        }

        /// <summary>The attached scanners: none on a machine without the device.</summary>
        public List<IMotorolaBarcodeScanner> GetDevices() => new(_devices);
    }
}

namespace Motorola.Snapi.DeviceManagement
{
    public class ScannerInfo
    {
        public uint ScannerId { get; set; }
    }
}

namespace Motorola.Snapi.Interfaces
{
    public interface IScannerActions
    {
        void ToggleLed(LedMode mode);
        void SoundBeeper(BeepPattern pattern);
    }
}

namespace Motorola.Snapi.EventArguments
{
    public class BarcodeScanEventArgs : EventArgs
    {
        public BarcodeScanEventArgs(uint scannerId, string data)
        {
            ScannerId = scannerId;
            Data = data;
        }

        public uint ScannerId { get; }
        public string Data { get; }
    }
}

namespace Motorola.Snapi.Constants.Enums
{
    public enum LedMode
    {
        GreenOff,
        GreenOn,
        YellowOff,
        YellowOn,
        RedOff,
        RedOn
    }

    public enum BeepPattern
    {
        OneShortHigh,
        ThreeShortHigh,
        FourShortHigh,
        ThreeShortLow,
        FourShortLow,
        FourLongLow,
        FastWarble,
        LowHigh,
        HighLow,
        FastHighLowHighLow
    }
}
