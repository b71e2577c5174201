/*
 * Saves incoming GPS location records for trackers and keeps two static caches shared by every
 * instance: device IDs mapped to tracker IDs, and geofences with their parsed shapes and "Code:
 * Name" labels. Listeners registered in the static constructor rebuild these caches when trackers
 * or the listed related records change, and Init fills them at startup. Before a record is saved,
 * its tracker is resolved from the device ID and its address is set from the geofence it lies in
 * or near. Saving then copies the reading onto the tracker itself and stores only records whose
 * tracker was resolved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;

namespace Selnoto.Stores
{
    public class GPSTrackerLocationStore : BaseStore<GPSTrackerLocation>
    {
        /// <summary>
        /// Maps device ID to tracker ID. ReloadTrackers replaces the whole map, and BeforeSave adds
        /// single entries when a lookup misses.
        /// </summary>
        private static ConcurrentDictionary<string, Guid> _cache = new();
        /// <summary>
        /// Each entry holds latitude, longitude, parsed fence shape, geofence ID and display label.
        /// Only the shape and the label are read in this class.
        /// </summary>
        private static ConcurrentBag<Tuple<double, double, GeoFenceDefinition, Guid, string>> _addresses = new();

        static GPSTrackerLocationStore()
        {
            // The ids passed to either handler are ignored, so each change rebuilds the whole
            // cache from the database.
            RegisterListener<GPSTracker>(ReloadTrackers);

            RegisterListener<CompanyInformation>(ReloadAddresses);
            RegisterListener<Job>(ReloadAddresses);
            RegisterListener<Supplier>(ReloadAddresses);
            RegisterListener<Employee>(ReloadAddresses);
            RegisterListener<GeoFence>(ReloadAddresses);
        }

        private static void ReloadTrackers(Guid[] ids)
        {
            // Rows whose device ID is null or the empty-Guid string are excluded. DistinctBy keeps
            // the first row per device ID because the ConcurrentDictionary constructor throws on
            // duplicate keys. Assigning a new dictionary means readers see either the old map or
            // the complete new one.
            _cache = new ConcurrentDictionary<string, Guid>(DbFactory.NewProvider(ObmeLor.Core.Logger.Main).Query<GPSTracker>(
                    Filter<GPSTracker>.Where(x => x.DeviceID).IsNotEqualTo(Guid.Empty.ToString()).And(x => x.DeviceID).IsNotEqualTo(null), 
                    Columns.None<GPSTracker>().Add(x => x.DeviceID).Add(x => x.ID))
                .Rows.Select(r =>
                    new KeyValuePair<string, Guid>(r.Get<GPSTracker, string>(c => c.DeviceID, true),
                        r.Get<GPSTracker, Guid>(c => c.ID, true))
                ).DistinctBy(kv => kv.Key));
        }

        private static void ReloadAddresses(Guid[] ids)
        {
            // Reads every geofence. A Geofence value that deserializes to null becomes an empty
            // definition, so later Contains and Near calls always have an object. The label joins
            // code and name, so code "D1" and name "Depot" give "D1: Depot".
            _addresses = new ConcurrentBag<Tuple<double, double, GeoFenceDefinition, Guid, string>>(DbFactory.NewProvider(ObmeLor.Core.Logger.Main)
                .Query<GeoFence>(null, null)
                .Rows.Select(r => new Tuple<double, double, GeoFenceDefinition, Guid, string>(
                    r.Get<GeoFence, double>(c => c.Latitude, true),
                    r.Get<GeoFence, double>(c => c.Longitude, true),
                    Serialization.Deserialize<GeoFenceDefinition>(r.Get<GeoFence, string>(c => c.Geofence, true)) ?? new GeoFenceDefinition(),
                    r.Get<GeoFence, Guid>(x => x.ID, true),
                    r.Get<GeoFence, string>(c => c.Code, true) + ": " + r.Get<GeoFence, string>(c => c.Name, true)
                    ))
            );
        }
        
        public override void Init()
        {
            //Cursory fill operations here.
            Logger.Send(LogType.Information, "", "Initializing GPS Tracker Cache");
            // The handlers ignore their ids, so empty arrays are enough to fill both caches here.
            ReloadTrackers(Array.Empty<Guid>());
            Logger.Send(LogType.Information, "", "Initializing GPS Location Cache");
            ReloadAddresses(Array.Empty<Guid>());
        }

        private Tuple<double, double, GeoFenceDefinition, Guid, string> FindGeofenceInOrNear(GeoPoint point)
        {
            // A fence that contains the point wins outright. If several fences overlap, the one
            // taken depends on the bag's enumeration order, which ConcurrentBag does not define.
            var addr = _addresses.FirstOrDefault(a => a.Item3.Contains(point));
            if (addr == null)
            {
                // The search radius is loaded from the global GPSTrackerSettings only on a miss,
                // once per call. Among fences within that radius, the one with the closest border
                // is chosen; with none, MinBy over the empty sequence yields null.
                var settings = new GlobalConfiguration<GPSTrackerSettings>("", new DbConfigurationProvider<GlobalSettings>(UserID));
                var config = settings.Load();
                var radius = config.Radius;
                addr = _addresses.Where(a => a.Item3.Near(point, radius)).MinBy(a => a.Item3.DistanceToBorder(point));
            }

            return addr;
        }

        public string ReverseGeocode(double latitude, double longitude)
        {
            var point = new GeoPoint(latitude, longitude);
            var addr = FindGeofenceInOrNear(point);
            // A null match gives the fixed fallback text instead of a geofence label.
            return addr?.Item5 ?? "Not In Any Geofence";
        }
        
        protected override void BeforeSave(GPSTrackerLocation entity)
        {
            base.BeforeSave(entity);
            // A record without a tracker ID tries the cache first, then the database, and a
            // database match is added to the cache. With no match the ID stays empty and the save
            // methods below skip the record.
            if (Equals(entity.Tracker.ID, Guid.Empty))
            {
                if (!_cache.ContainsKey(entity.DeviceID))
                {
                    Logger.Send(LogType.Information,"", $"- Tracker Cache Update Required: {entity.DeviceID}");
                    var result = Provider.Query<GPSTracker>(FilterBuilder.IsEqualTo<GPSTracker, string>(Filter<GPSTracker>.Where(x => x.DeviceID), entity.DeviceID), Columns.None<GPSTracker>().Add(x => x.ID)).Rows.FirstOrDefault();
                    if (result != null)
                    {
                        entity.Tracker.ID = result.Get<GPSTracker, Guid>(x => x.ID, true);
                        _cache[entity.DeviceID] = entity.Tracker.ID;
                        Logger.Send(LogType.Information, "", $"- Adding Tracker to Cache: {entity.DeviceID} => {entity.Tracker.ID}");
                    }
                }
                else
                {
                    entity.Tracker.ID = _cache[entity.DeviceID];
                }
            }

            // Addresses are set only for resolved trackers with both coordinates non-zero. For
            // example, a reading at latitude 0 and longitude 151 keeps whatever address it had.
            if (!Equals(entity.Tracker.ID, Guid.Empty) && !Equals(entity.Location.Latitude, 0.0d) && !Equals(entity.Location.Longitude, 0.0d))
            {
                entity.Location.Address = ReverseGeocode(entity.Location.Latitude, entity.Location.Longitude);
            }
        }

        /// <summary>
        /// Copies each location's reading onto its tracker as a partial GPSTracker carrying only
        /// the ID and the copied fields. All of them are saved in one batch.
        /// </summary>
        private void UpdateTrackers(IEnumerable<GPSTrackerLocation> entities, ref string auditnote)
        {
            var trackers = new List<GPSTracker>();
            foreach (var entity in entities)
            {
                if (entity.Tracker.IsValid())
                {
                    var tracker = new GPSTracker();
                    tracker.SetID(entity.Tracker.ID);
                    tracker.Location.Longitude = entity.Location.Longitude;
                    tracker.Location.Latitude = entity.Location.Latitude;
                    tracker.Location.Timestamp = entity.Location.Timestamp;
                    tracker.Location.Address = entity.Location.Address;
                    tracker.BatteryLevel = entity.BatteryLevel;
                    tracker.Hours = entity.Hours;
                    tracker.Distance = entity.Distance;
                    tracker.Counter1 = entity.Counter1;
                    tracker.Counter2 = entity.Counter2;
                    tracker.Counter3 = entity.Counter3;
                    tracker.Counter4 = entity.Counter4;
                    trackers.Add(tracker);
                }
                else
                {
                    Logger.Send(LogType.Warning, "", $"Skipping GPS Tracker Update (Cache Size={_cache.Count})");
                }
            }

            if (trackers.Any())
            {
                Provider.Save(trackers);
            }

            // The audit note is cleared, so the base save called after this gets null.
            auditnote = null;
        }

        protected override void OnSave(GPSTrackerLocation[] entities, ref string auditnote)
        {
            // Records whose tracker could not be resolved are dropped: neither their tracker
            // update nor their location row is saved.
            var trackers = entities.Where(x => !Equals(x.Tracker.ID, Guid.Empty)).ToArray();
            if (trackers.Any())
            {
                UpdateTrackers(trackers, ref auditnote);
                base.OnSave(trackers, ref auditnote);
            }
        }

        protected override void OnSave(GPSTrackerLocation entity, ref string auditnote)
        {
            // Same rule as the batch overload: an unresolved record is neither saved nor copied to
            // a tracker.
            if (Equals(entity.Tracker.ID, Guid.Empty))
                return;

            UpdateTrackers(new[] { entity }, ref auditnote);
            base.OnSave(entity, ref auditnote);
        }

    }
}
