using System.Net;
using System.Net.Sockets;
using ObmeLor.DigitalMatter;
using Xunit;

namespace PRSServer.Tests;

public class GPSTests
{
    private static byte[] Message(byte type, byte[] payload) => [0x02, 0x55, type, (byte)payload.Length, (byte)(payload.Length >> 8), .. payload];

    /// <summary>
    /// A device says hello, uploads a record (a GPS fix, its battery, and two sightings of a known
    /// tag, one with log reason 2) and one whose fix has no signal, then confirms, through the OEM
    /// listener as GPSEngine starts it: the replies are a Hello answer and a Confirm answer with
    /// status 1, and the queue holds the device's and the tag's locations from the first record.
    /// </summary>
    [Fact]
    public void DigitalMatterExchangeIsDecodedByOEMConnection()
    {
        var queue = new GPSUpdateQueue(Path.Combine(Path.GetTempPath(), $"gps-tests-{Guid.NewGuid():N}"));
        queue.InitQueueFolder();
        var cache = new GPSDeviceCache();
        cache["12345"] = new Device(Guid.NewGuid(), DateTime.MinValue, null);
        cache["AA:BB:CC:DD:EE:01"] = new Device(Guid.NewGuid(), DateTime.MinValue, null);

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new OEMListener(port, cache, queue);
        listener.Start();
        try
        {
            using var device = new TcpClient();
            device.Connect(IPAddress.Loopback, port);
            var stream = device.GetStream();

            // Serial 12345, IMEI and SIM serial blank, product 77, revisions and flags.
            stream.Write(Message(DMFactory.HelloRequest, [0x39, 0x30, 0, 0, .. new byte[37], 77, 1, 2, 3, 0, 0, 0, 0]));
            var hello = new byte[13];
            stream.ReadExactly(hello);
            Assert.Equal(new byte[] { 0x02, 0x55, DMFactory.HelloResponse, 8, 0 }, hello[..5]);
            var serverTime = DMRecord.Epoch.AddSeconds(BitConverter.ToUInt32(hello, 5));
            Assert.InRange(serverTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

            var time = (uint)(DateTime.UtcNow - DMRecord.Epoch).TotalSeconds;
            byte[] t = BitConverter.GetBytes(time);
            // Altitude, speed, speed accuracy, heading, PDOP and position accuracy.
            byte[] skipped = [50, 0, 0, 0, 5, 45, 12, 4];
            byte[] tag = [1, 8, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x01];
            byte[] fields =
            [
                // GPS: time, -33.8688, 151.2093, valid and 3D.
                0, 21, .. t, .. BitConverter.GetBytes(-338688000), .. BitConverter.GetBytes(1512093000), .. skipped, 3,
                // Analogue input 1: 3700 mV.
                6, 3, 1, .. BitConverter.GetBytes((short)3700),
                // The Guppy tag with 3000 mV (log reason 0), then again with 3100 mV (log reason 2).
                DMFactory.BluetoothTagList, 22, 0, .. tag, 0xB8, 0x0B, 2, .. tag, 0x1C, 0x0C
            ];
            byte[] record = [.. BitConverter.GetBytes((ushort)(11 + fields.Length)), 1, 0, 0, 0, .. t, 1, .. fields];
            // Another fix elsewhere, not valid and with no signal: it is dropped.
            byte[] noSignal = [34, 0, 2, 0, 0, 0, .. t, 1, 0, 21, .. t, .. BitConverter.GetBytes(-337000000), .. BitConverter.GetBytes(1510000000), .. skipped, 4];
            // Data and Confirm arrive in one write.
            stream.Write([.. Message(DMFactory.DataRequest, [.. record, .. noSignal]), .. Message(DMFactory.ConfirmRequest, [])]);
            var confirm = new byte[6];
            stream.ReadExactly(confirm);
            Assert.Equal(new byte[] { 0x02, 0x55, DMFactory.ConfirmResponse, 1, 0, 1 }, confirm);

            var locations = queue.GetFirstItems().Select(x => x!.Item2).ToDictionary(x => x.Location!.DeviceID);
            Assert.Equal(2, locations.Count);
            var expected = DMRecord.Epoch.AddSeconds(time).ToLocalTime();
            foreach (var (id, battery) in new[] { ("12345", 3.7), ("AA:BB:CC:DD:EE:01", 3.0) })
            {
                var update = locations[id];
                Assert.Equal("Updated by Product 77 (12345)", update.AuditTrail);
                Assert.Equal(cache[id].ID, update.Location!.Tracker.ID);
                Assert.Equal(-33.8688, update.Location.Location.Latitude, 7);
                Assert.Equal(151.2093, update.Location.Location.Longitude, 7);
                Assert.Equal(expected, update.Location.Location.Timestamp, TimeSpan.FromSeconds(1));
                Assert.Equal(battery, update.Location.BatteryLevel, 3);
                Assert.Equal(expected, cache[id].TimeStamp, TimeSpan.FromSeconds(1));
            }
        }
        finally
        {
            listener.Stop();
        }
    }
}
