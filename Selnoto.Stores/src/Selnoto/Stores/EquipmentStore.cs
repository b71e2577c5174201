/*
 * Keeps the one-to-one link between Equipment and GPSTracker when an equipment's tracker changes.
 * After the save, any other equipment holding the new tracker is detached. Trackers are then
 * repointed so that only the new tracker refers to this equipment. This fix-up runs before the
 * base AfterSave.
 */
using System;
using System.Data;
using System.Linq;
using ObmeLor.Clients;
using ObmeLor.Core;
using Selnoto.Classes;
using ObmeLor.Scripting;

namespace Selnoto.Stores
{
    public class EquipmentStore : SchedulableStore<Equipment>
    {
        protected override void AfterSave(Equipment entity) 
        {
            UpdateLinkedTracker(entity);


            base.AfterSave(entity);
        }

        private void UpdateLinkedTracker(Equipment entity)
        {
            // The fix-up happens only when the Tracker ID changed in this save.
            if (entity.Tracker.HasOriginalValue(x => x.ID))
            {
                Guid oldID = entity.Tracker.GetOriginalValue(x => x.ID);
                Guid newID = entity.Tracker.ID;
                // 1. If any OTHER EQUIPMENT is using the new Tracker, update their tracker to Empty
                var oldEquipment = Provider.Query<Equipment>(Filter<Equipment>.Where(x => x.Tracker.ID).IsEqualTo(newID).And(x => x.ID).IsNotEqualTo(entity.ID), 
                    Columns.None<Equipment>().Add(x => x.ID).Add(x => x.Tracker.ID)).ToList<Equipment>();
                if (oldEquipment.Any())
                {
                    foreach (Equipment oldEquip in oldEquipment)
                        oldEquip.Tracker.ID = Guid.Empty;
                    Provider.Save(oldEquipment);
                }

                // 2. If any OTHER GPSTRACKER is using our Equipment, update their equipment to Empty
                var trackers = Provider.Query<GPSTracker>(Filter<GPSTracker>.Where(x => x.ID).IsEqualTo(oldID).Or(x => x.ID).IsEqualTo(newID).Or(x => x.Equipment.ID).IsEqualTo(entity.ID),
                    Columns.None<GPSTracker>().Add(x => x.ID, x => x.Equipment.ID)).ToList<GPSTracker>();
                // This clears the link on the old tracker, on the new tracker, and on any tracker
                // still pointing at this equipment. Step 3 then restores the link on the new
                // tracker only.
                foreach (GPSTracker tracker in trackers)
                    tracker.Equipment.ID = Guid.Empty;

                // 3. ASSIGN the new Tracker to this Equipment
                GPSTracker tNew = trackers.FirstOrDefault(x => x.ID.Equals(newID));
                // tNew is null when the new tracker ID is Guid.Empty or no tracker row matched,
                // and the equipment then ends with no tracker pointing at it.
                if (tNew is not null)
                    tNew.Equipment.ID = entity.ID;

                // Only trackers whose values actually changed trigger the save.
                if (trackers.Any(x => x.IsChanged()))
                    Provider.Save(trackers);
            }
        }
    }    

}
