/*
 * After a tracker is saved, keeps its links to equipment and to a job tracker pointing both ways.
 * Each update runs only when that link's ID has a recorded original value. It compares the old ID
 * with the new one, clearing the old side and setting the new side.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnoto.Stores
{
    internal class GPSTrackerStore : BaseStore<GPSTracker>
    {
        protected override void AfterSave(GPSTracker entity)
        {
            UpdateLinkedEquipment(entity);
            UpdateLinkedJob(entity);
            base.AfterSave(entity);
        }
        
        private void UpdateLinkedEquipment(GPSTracker entity)
        {
            if(entity.Equipment.HasOriginalValue(x => x.ID))
            {
                var oldID = entity.Equipment.GetOriginalValue(x => x.ID);
                var newID = entity.Equipment.ID;

                // First, other trackers that point at the new equipment lose that link, so this
                // tracker is the only one claiming it.
                var previousTrackers = Provider.Query<GPSTracker>(Filter<GPSTracker>.Where(x => x.Equipment.ID).IsEqualTo(newID).And(x => x.ID).IsNotEqualTo(entity.ID), Columns.None<GPSTracker>().Add(x => x.ID).Add(x => x.Equipment.ID)).ToList<GPSTracker>();

                if(previousTrackers.Any())
                {
                    foreach(var tracker in previousTrackers) 
                    {
                        tracker.Equipment.ID = Guid.Empty;
                    }
                    Provider.Save(previousTrackers);
                }

                // Loads the old equipment, the new equipment and any equipment still pointing at
                // this tracker. It clears all their tracker links, then points only the new
                // equipment back at this tracker. The save is skipped when none of them changed.
                var equipment = Provider.Query<Equipment>(Filter<Equipment>.Where(x => x.ID).IsEqualTo(oldID).Or(x => x.ID).IsEqualTo(newID).Or(x => x.Tracker.ID).IsEqualTo(entity.ID), Columns.None<Equipment>().Add(x => x.ID, x => x.Tracker.ID)).ToList<Equipment>();

                foreach(var vehicle in equipment)
                {
                    vehicle.Tracker.ID = Guid.Empty;
                }

                var newVehicle = equipment.FirstOrDefault(x => x.ID.Equals(newID));
                if(newVehicle != null)
                {
                    newVehicle.Tracker.ID = entity.ID;
                }

                if (equipment.Any(x => x.IsChanged()))
                {
                    Provider.Save(equipment);
                }
            }
        }

        private void UpdateLinkedJob(GPSTracker entity)
        {
            if (entity.JobTracker.HasOriginalValue(x => x.ID))
            {
                var oldID = entity.JobTracker.GetOriginalValue(x => x.ID);
                var newID = entity.JobTracker.ID;

                // The old job tracker record loses its tracker link and the new one gains this
                // tracker. Both go out in a single save, and a record missing on either side is
                // skipped.
                var records = Provider.Query<JobTracker>(Filter<JobTracker>.Where(x => x.ID).IsEqualTo(oldID).Or(x => x.ID).IsEqualTo(newID), Columns.None<JobTracker>().Add(x => x.ID, x => x.Tracker.ID));
                var saveList = new List<JobTracker>();

                var oldTracker = records.Rows.FirstOrDefault(r => r.Get<JobTracker, Guid>(c => c.ID, true).Equals(oldID));

                if (oldTracker != null)
                {
                    var tracker = oldTracker.ToObject<JobTracker>();
                    tracker.Tracker.ID = Guid.Empty;
                    saveList.Add(tracker);
                }

                var newTracker = records.Rows.FirstOrDefault(r => r.Get<JobTracker, Guid>(c => c.ID, true).Equals(newID));

                if (newTracker != null)
                {
                    var tracker = newTracker.ToObject<JobTracker>();
                    tracker.Tracker.ID = entity.ID;
                    saveList.Add(tracker);
                }

                if (saveList.Any())
                {
                    Provider.Save(saveList);
                }
            }

        }
    }
}
