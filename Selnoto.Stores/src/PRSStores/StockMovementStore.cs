/*
 * Store for stock movements whose single-entity save hooks delegate to the batch versions, so both
 * paths share one code path. Before a save, a movement whose job link changed to a non-empty job
 * gets a job scope. Before a delete, the stored job requisition item link is reloaded onto the
 * entity.
 */
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using ObmeLor.Database;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRSStores;

public class StockMovementStore : BaseStore<StockMovement>
{

    /// <summary>
    /// The base single-entity hook runs for every entity before any scope lookup.
    /// </summary>
    protected override void BeforeSave(IEnumerable<StockMovement> entities) 
    {
        foreach (var entity in entities)
        {
            base.BeforeSave(entity);
        }
        
        foreach (var entity in entities)
        {
            if (entity.Job.HasOriginalValue(x => x.ID))
            {
                var job = entity.Job.ID;
                if (job != Guid.Empty)
                {
                    // Update the JobScope link based on the Job's default scope
                    var scope = entity.JobScope.ID;
                    
                    // A scope already set on the entity is kept. Otherwise the scope saved for
                    // this row is used, and if that is also empty, the job's default scope is
                    // used. New rows with an empty ID skip the first query.
                    if (scope == Guid.Empty && entity.ID != Guid.Empty)
                        scope = Provider!.Query<StockMovement>(
                            Filter<StockMovement>.Where(x => x.ID).IsEqualTo(entity.ID),
                            Columns.None<StockMovement>().Add(x => x.JobScope.ID)
                        ).Rows.FirstOrDefault()?.Get((StockMovement x) => x.JobScope.ID) ?? Guid.Empty;
                    if (scope == Guid.Empty)
                        entity.JobScope.ID = Provider!.Query<Job>(Filter<Job>.Where(x => x.ID).IsEqualTo(entity.Job.ID),
                                Columns.None<Job>().Add((x) => x.DefaultScope.ID))
                            .Rows.FirstOrDefault()?.Get((Job x) => x.DefaultScope.ID) ?? Guid.Empty;
                }
            }

        }
    }
    
    protected override void BeforeSave(StockMovement sm)
    {
        BeforeSave(sm.One());
    }
    
    protected override void AfterSave(IEnumerable<StockMovement> entities)
    {
        foreach(var entity in entities) 
        {
            base.AfterSave(entity);
        }
    }
    
    protected override void AfterSave(StockMovement sm)
    {
        AfterSave(sm.One());
    }
    
    protected override void BeforeDelete(StockMovement entity)
    {
        base.BeforeDelete(entity);

        // Replaces the in-memory link with the saved value, or with an empty ID when the row is
        // not found.
        entity.JobRequisitionItem.ID = Provider!.Query<StockMovement>(
            Filter<StockMovement>.Where(x => x.ID).IsEqualTo(entity.ID),
            Columns.None<StockMovement>().Add((x) => x.JobRequisitionItem.ID) 
        ).Rows.FirstOrDefault()?.Get((StockMovement x) => x.JobRequisitionItem.ID) ?? Guid.Empty;
    }
}
