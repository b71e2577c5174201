/*
 * Defines a tracked, persistable entity for a GPS device, along with per-device-type default
 * reporting thresholds. Every property reads and writes its private backing field through the
 * inherited GetValue and SetValue. The attributes set the order of the property editors and which
 * editor each one uses. When DeviceType changes, DoPropertyChanged overwrites TimeThreshold and
 * DistanceThreshhold with the values that GPSTrackerDeviceDefaults holds for the new type. The
 * static constructor registers the default list columns, including latitude, longitude and
 * last-update values read through the Location property.
 */
using System;
using System.Collections.Generic;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking("GPS Tracking")]
    public class GPSTracker : Entity, IPersistent, IRemotable, ILicense<GPSTrackerLicense>, IExportable, IImportable
    {
        private string fDeviceID;
        [EditorSequence(1)]
        [UniqueCodeEditor(Editable = Editable.Default)]
        public string DeviceID { get => GetValue(ref fDeviceID); set => SetValue(ref fDeviceID, value); }

        private string fDescription;
        [EditorSequence(2)]
        [TextBoxEditor]
        public string Description { get => GetValue(ref fDescription); set => SetValue(ref fDescription, value); }

        private GPSTrackerTypeLink fType;
        [EditorSequence(3)]
        [EntityRelationship(DeleteAction.Nullify)]
        public GPSTrackerTypeLink Type { get => GetValue(ref fType); set => SetValue(ref fType, value); }

        /// <summary>
        /// Starts as Unknown, but the field initializers below give the thresholds their own
        /// starting values. The table values only apply once DeviceType is changed through the
        /// property.
        /// </summary>
        private GPSTrackerDeviceType fDeviceType = GPSTrackerDeviceType.Unknown;
        [EditorSequence(4)]
        [EnumLookupEditor(typeof(GPSTrackerDeviceType), LookupWidth = 150)]
        public GPSTrackerDeviceType DeviceType
        {
            get => GetValue(ref fDeviceType!);
            set => SetValue(ref fDeviceType!, value);
        }
        

        /// <summary>
        /// Two minutes, set by the TimeSpan(hours, minutes, seconds) constructor.
        /// </summary>
        private TimeSpan fTimeThreshold = new TimeSpan(00, 02, 00);
        [EditorSequence(5)]
        [DurationEditor]
        [Caption("Min Time")]
        public TimeSpan TimeThreshold { get => GetValue(ref fTimeThreshold); set => SetValue(ref fTimeThreshold, value); }

        private int fDistanceThreshhold = 100;
        [EditorSequence(6)]
        [IntegerEditor]
        [Caption("Min Distance (m)")]
        public int DistanceThreshhold { get => GetValue(ref fDistanceThreshhold); set => SetValue(ref fDistanceThreshhold, value); }

        private EquipmentLink fEquipment;
        [EditorSequence(7)]
        [EntityRelationship(DeleteAction.Nullify)]
        public EquipmentLink Equipment { get => GetValue(ref fEquipment); set => SetValue(ref fEquipment, value); }

        private JobTrackerLink fJobTracker;
        [EditorSequence(8)]
        [EntityRelationship(DeleteAction.Nullify)]
        public JobTrackerLink JobTracker { get => GetValue(ref fJobTracker); set => SetValue(ref fJobTracker, value); }

        #region "Additional"

        /// <summary>
        /// The properties in this region carry the "Additional" group name in EditorSequence, so
        /// their editors are ordered 1 to 8 within that group rather than alongside the main
        /// sequence above.
        /// </summary>
        private double fBatteryLevel;
        [EditorSequence("Additional", 1)]
        [DoubleEditor]
        public double BatteryLevel { get => GetValue(ref fBatteryLevel); set => SetValue(ref fBatteryLevel, value); }

        private double fHours;
        [EditorSequence("Additional", 2)]
        [DoubleEditor]
        public double Hours { get => GetValue(ref fHours); set => SetValue(ref fHours, value); }

        private double fDistance;
        [EditorSequence("Additional", 3)]
        [DoubleEditor]
        public double Distance { get => GetValue(ref fDistance); set => SetValue(ref fDistance, value); }

        private double fCounter1;
        [EditorSequence("Additional", 4)]
        [DoubleEditor]
        public double Counter1 { get => GetValue(ref fCounter1); set => SetValue(ref fCounter1, value); }

        private double fCounter2;
        [EditorSequence("Additional", 5)]
        [DoubleEditor]
        public double Counter2 { get => GetValue(ref fCounter2); set => SetValue(ref fCounter2, value); }

        private double fCounter3;
        [EditorSequence("Additional", 6)]
        [DoubleEditor]
        public double Counter3 { get => GetValue(ref fCounter3); set => SetValue(ref fCounter3, value); }

        private double fCounter4;
        [EditorSequence("Additional", 7)]
        [DoubleEditor]
        public double Counter4 { get => GetValue(ref fCounter4); set => SetValue(ref fCounter4, value); }

        private double fCounter5;
        [EditorSequence("Additional", 8)]
        [DoubleEditor]
        public double Counter5 { get => GetValue(ref fCounter5); set => SetValue(ref fCounter5, value); }

        #endregion

        /// <summary>
        /// Has no editor attributes. Its latitude, longitude and timestamp are shown only through
        /// the default columns registered below.
        /// </summary>
        private Location fLocation;
        public Location Location { get => GetValue(ref fLocation); set => SetValue(ref fLocation, value); }

        /// <summary>
        /// Runs once per type, before first use. The last three columns reach through Location.
        /// Latitude and longitude use F6 (six decimals), and the timestamp uses a day-first date
        /// with 24-hour time.
        /// </summary>
        static GPSTracker()
        {
            DefaultColumns.Add<GPSTracker>(x => x.DeviceID, 200);
            DefaultColumns.Add<GPSTracker>(x => x.Description);
            DefaultColumns.Add<GPSTracker>(x => x.Location.Latitude, 100, "Latitude", "F6", Alignment.MiddleRight);
            DefaultColumns.Add<GPSTracker>(x => x.Location.Longitude, 100, "Longitude", "F6", Alignment.MiddleRight);
            DefaultColumns.Add<GPSTracker>(x => x.Location.Timestamp, 100, "Last Update", "dd/MM/yy HH:mm", Alignment.MiddleRight);
        }

        /// <summary>
        /// For example, a device with ID "T1", description "Truck" and type Sigfox renders as "T1:
        /// Truck (Sigfox)".
        /// </summary>
        public override string ToString()
        {
            return $"{DeviceID}: {Description} ({DeviceType})";
        }

        /// <summary>
        /// The base handler runs first. When DeviceType changes, the new value is cast back from
        /// object and used as a key into both default tables, so any thresholds the user set
        /// earlier are replaced. For example, switching to Sigfox sets 200 m and 5 minutes, and
        /// switching to Unknown sets 0 m and zero time.
        /// </summary>
        protected override void DoPropertyChanged(string name, object before, object after)
        {
            base.DoPropertyChanged(name, before, after);
            if (name.Equals(nameof(DeviceType)))
            {
                DistanceThreshhold = GPSTrackerDeviceDefaults.Distance[(GPSTrackerDeviceType)after];
                TimeThreshold = GPSTrackerDeviceDefaults.Time[(GPSTrackerDeviceType)after];
            }

        }
    }

    /// <summary>
    /// Lookup tables that DoPropertyChanged uses to reset GPSTracker thresholds. Each table has
    /// entries for Bluetooth, Sigfox, IOT and Unknown.
    /// </summary>
    public static class GPSTrackerDeviceDefaults
    {
        /// <summary>
        /// Expression-bodied, so each read builds a new dictionary. Callers cannot change the
        /// shared defaults by mutating a returned instance.
        /// </summary>
        public static IReadOnlyDictionary<GPSTrackerDeviceType, TimeSpan> Time => new Dictionary<GPSTrackerDeviceType, TimeSpan>()
        {
            { GPSTrackerDeviceType.Bluetooth, new TimeSpan(00, 15, 00) },
            { GPSTrackerDeviceType.Sigfox, new TimeSpan(00, 05, 00) },
            { GPSTrackerDeviceType.IOT, new TimeSpan(00, 02, 00) },
            { GPSTrackerDeviceType.Unknown, new TimeSpan(00, 00, 00) }
        };

        /// <summary>
        /// Distances are in metres, matching the "Min Distance (m)" caption on
        /// GPSTracker.DistanceThreshhold.
        /// </summary>
        public static IReadOnlyDictionary<GPSTrackerDeviceType, int> Distance => new Dictionary<GPSTrackerDeviceType, int>()
        {
            { GPSTrackerDeviceType.Bluetooth, 100 },
            { GPSTrackerDeviceType.Sigfox, 200 },
            { GPSTrackerDeviceType.IOT, 50 },
            { GPSTrackerDeviceType.Unknown, 0 }
        };
    }
}
