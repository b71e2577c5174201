/*
 * After each save or delete of a picking list item, recomputes its parent list's tracking kanban
 * status: archived gives Complete, filled gives Waiting, else Partially when any item is done,
 * otherwise NotStarted.
 */
using System;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Database;
using Selnoto.Classes;

namespace Selnoto.Stores
{
    class PickingListItemStore : BaseStore<PickingListItem>
    {
        private void UpdateTrackingKanban(PickingListItem entity)
        {
            // Items without a parent list have nothing to track.
            if (entity.PickingList.ID == Guid.Empty) return;

            // Only ID, Filled and Archived are copied, as the status rule reads nothing else.
            var parent = new PickingList() { Filled = entity.PickingList.Filled, Archived = entity.PickingList.Archived }
                .SetID(entity.PickingList.ID);

            UpdateTrackingKanban<PickingListKanban, PickingList, PickingListLink>(parent, r =>
            {
                // Order matters: an archived list is Complete even when also filled.
                if (!r.Archived.Equals(DateTime.MinValue))
                    return KanbanStatus.Complete;
                if (!r.Filled.Equals(DateTime.MinValue))
                    return KanbanStatus.Waiting;
                
                // Asks only for IDs of done items; one row means Partially.
                return Provider.Query<PickingListItem>(Filter<PickingListItem>
                    .Where(x => x.PickingList.ID).IsEqualTo(r.ID)
                    .And(x => x.Done).IsEqualTo(true),
                        Columns.None<PickingListItem>().Add(x => x.ID), null, null).Rows.Any() ?
                            KanbanStatus.Partially : KanbanStatus.NotStarted;
            }
            );
        }

        protected override void AfterSave(PickingListItem entity)
        {
            base.AfterSave(entity);

            UpdateTrackingKanban(entity);
        }

        protected override void AfterDelete(PickingListItem entity)
        {
            base.AfterDelete(entity);

            // Removing the last done item can return the list to NotStarted.
            UpdateTrackingKanban(entity);
        }
    }
}
