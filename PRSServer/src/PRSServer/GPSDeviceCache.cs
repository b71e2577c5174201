/*
 * Keeps an in-memory map from each tracker's device ID to its record ID, the time of its last
 * accepted fix, and an optional battery formula, all loaded from the server's GPSTracker rows.
 * Refresh rebuilds the whole map, and connection handlers read it to resolve devices and write
 * back new fix times.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Clients;
using System.Collections.Concurrent;

namespace PRSServer
{
    class Device
    {
        public Guid ID { get; set; }
        public DateTime TimeStamp { get; set; }
        public CoreExpression<GPSBatteryFormulaModel, double>? BatteryFormula { get; set; }

        public Device(Guid iD, DateTime timeStamp, CoreExpression<GPSBatteryFormulaModel, double>? batteryFormula)
        {
            ID = iD;
            TimeStamp = timeStamp;
            BatteryFormula = batteryFormula;
        }

        public double CalculateBatteryLevel(double batteryValue)
        {
            // The formula sees the raw reading as its BatteryLevel variable; with no formula, the
            // raw reading is returned unchanged.
            if (BatteryFormula is not null)
            {
                return BatteryFormula.Evaluate(new Dictionary<string, object?>()
                {
                    { nameof(GPSBatteryFormulaModel.BatteryLevel), batteryValue }
                });
            }
            else
                return batteryValue;
        }
    }

    class GPSDeviceCache: ConcurrentDictionary<string, Device>
    {
        public void Refresh()
        {
            Logger.Send(LogType.Information, "", $"Refreshing Tracker Cache");
            var result = new Client<GPSTracker>().Query(null, Columns.None<GPSTracker>().Add(x => x.ID).Add(x => x.DeviceID).Add(x => x.Type.BatteryFormula));
            Logger.Send(LogType.Information, "", $"- Tracker Cache: {result.Rows.Count} devices");
            Clear();
            foreach (var row in result.Rows)
            {
                var formulaString = row.Get<GPSTracker, string>(x => x.Type.BatteryFormula);
                // A blank or whitespace formula becomes null, so CalculateBatteryLevel passes raw
                // values through for that tracker.
                var formula = string.IsNullOrWhiteSpace(formulaString) ? null : new CoreExpression<GPSBatteryFormulaModel, double>(formulaString);
                // TimeStamp starts at DateTime.MinValue, so after every refresh the first record
                // for a device always passes the two-minute age check.
                this[row.Get<GPSTracker, string>(x => x.DeviceID)] = new Device(row.Get<GPSTracker, Guid>(x => x.ID), DateTime.MinValue, formula);
            }
        }
    }
}
