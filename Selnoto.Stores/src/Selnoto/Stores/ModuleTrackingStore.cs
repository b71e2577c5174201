/*
 * Merges module usage records into one row per user, module and date. BeforeSave looks for that
 * row in a process-wide cache, then in the database, and adds the incoming counters to it. With no
 * match, the incoming record is cached and saved as the row.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;
using User = ObmeLor.Core.User;

namespace Selnoto.Stores;

internal class ModuleTrackingStore : BaseStore<ModuleTracking>
{
    /// <summary>
    /// Static, so all instances share it; this class only adds entries, and later saves change
    /// cached objects in place.
    /// </summary>
    private static readonly ConcurrentBag<ModuleTracking> _cache = new();
    
    protected override void BeforeSave(ModuleTracking entity)
    {
        base.BeforeSave(entity);
        
        var model = _cache.FirstOrDefault(x => Equals(x.User.ID, entity.User.ID) && string.Equals(x.Module, entity.Module) && DateTime.Equals(x.Date, entity.Date));
        if (model == null)
        {
            model = Provider.Load<ModuleTracking>(
                Filter<ModuleTracking>.Where(x => x.User.ID).IsEqualTo(entity.User.ID)
                    .And(x => x.Module).IsEqualTo(entity.Module)
                    .And(x => x.Date).IsEqualTo(entity.Date)
            ).FirstOrDefault();
            if (model is not null)
            {
                _cache.Add(model);
            }
        }
        if (model == null)
        {
            model = entity;
            _cache.Add(model);
        }
        else
        {
            // A cached row with 120 clicks receiving 15 becomes 135 and is saved, while the
            // incoming entity is not saved in this branch.
            model.ActiveTime += entity.ActiveTime;
            model.IdleTime += entity.IdleTime;
            model.Clicks += entity.Clicks;
            model.Keys += entity.Keys;
        }
        
        Provider.Save(model);
    }
    
    /// <summary>
    /// Both overloads leave the audit note unchanged for single and batch saves.
    /// </summary>
    protected override void OnSave(ModuleTracking entity, ref string auditnote)
    {
        // no notes for moduletracking
    }

    protected override void OnSave(ModuleTracking[] entities, ref string auditnote)
    {
    }
}
