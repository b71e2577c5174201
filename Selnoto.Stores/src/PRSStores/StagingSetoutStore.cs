using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using ObmeLor.Database;
using System;

namespace PRSStores;

public class StagingSetoutStore: BaseStore<StagingSetout>
{
    protected override void BeforeSave(StagingSetout entity)
    {
        // Linking to a setout or task archives the staging record; an existing Archived stamp is
        // kept.
        if(entity.Setout.ID != Guid.Empty || entity.Task.ID != Guid.Empty)
        {
            // Mark StagingSetouts that are linked to a Kanban task or setout as archived
            if(entity.Archived == DateTime.MinValue)
                entity.Archived = DateTime.Now;
        }
        base.BeforeSave(entity);
    }
}
