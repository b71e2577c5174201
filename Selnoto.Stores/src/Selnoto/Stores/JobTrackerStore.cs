/*
 * When a job tracker's assigned GPS tracker changes, the previous GPS tracker is unlinked and the
 * new one is pointed back at the job tracker, keeping the two-way link in step. A kanban
 * subscriber set is also defined whose save, delete and query operations go straight to a provider
 * supplied at construction.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Database;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnoto.Stores
{
    internal class JobTrackerStore : BaseStore<JobTracker>
    {
        protected override void AfterSave(JobTracker entity)
        {
            // The linked trackers are updated before base.AfterSave runs.
            UpdateLinkedTracker(entity);
            base.AfterSave(entity);
        }

        private void UpdateLinkedTracker(JobTracker entity)
        {
            // The work only happens when Tracker.ID changed during this save.
            if (entity.Tracker.HasOriginalValue(x => x.ID))
            {
                var oldID = entity.Tracker.GetOriginalValue(x => x.ID);
                var newID = entity.Tracker.ID;

                // A single query fetches both the old and the new tracker, reading only their ID
                // and JobTracker.ID.
                var newOldTrackers =
                    Provider
                    .Query<GPSTracker>(
                        FilterBuilder
                        .IsEqualTo(Filter<GPSTracker>.Where(x => x.ID), oldID)
                        .Or(x => x.ID).IsEqualTo(newID)
                        , Columns.None<GPSTracker>().Add(x => x.ID).Add(x => x.JobTracker.ID)
                      );

                List<GPSTracker> updates = new List<GPSTracker>();

                // Example: moving from tracker T1 to T2 clears T1's JobTracker.ID and sets T2's to
                // this job tracker's ID.
                var oldTracker = newOldTrackers.Rows.FirstOrDefault(r => r.Get<GPSTracker, Guid>(c => c.ID).Equals(oldID));
                if (oldTracker is not null)
                {
                    var tracker = oldTracker.ToObject<GPSTracker>();
                    tracker.JobTracker.ID = Guid.Empty;
                    updates.Add(tracker);
                }
                var newTracker = newOldTrackers.Rows.FirstOrDefault(r => r.Get<GPSTracker, Guid>(c => c.ID).Equals(newID));
                if (newTracker is not null)
                {
                    var tracker = newTracker.ToObject<GPSTracker>();
                    tracker.JobTracker.ID = entity.ID;
                    updates.Add(tracker);
                }

                // No save is made when neither tracker was found.
                if (updates.Any())
                    Provider.Save(updates);
            }
        }
    }


    public class ServerKanbanSubscriberSet : BaseKanbanSubscriberSet
    {
        /// <summary>
        /// This provider serves all three operations.
        /// </summary>
        private IProvider m_Provider;

        public ServerKanbanSubscriberSet(IEnumerable<Guid> kanbanids, IProvider provider) : base(kanbanids)
        {
            m_Provider = provider;
        }

        protected override void DoSave(IEnumerable<KanbanSubscriber> updates)
        {
            m_Provider.Save(updates);
        }

        protected override void DoDelete(KanbanSubscriber[] deletes)
        {
            // Deletes are made with an empty audit note.
            m_Provider.Delete(deletes, "");
        }

        protected override CoreTable DoQuery(Filter<KanbanSubscriber> filter, Columns<KanbanSubscriber> columns)
        {
            return m_Provider.Query<KanbanSubscriber>(filter, columns);
        }
    }

}
