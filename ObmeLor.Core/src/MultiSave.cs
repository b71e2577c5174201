/*
 * Collects entities grouped by type and saves each group with one client call, with all groups
 * running in parallel. Add(entity) groups by the entity's runtime type. Save passes the history
 * text to every call. Without a callback it blocks until every group is saved; with one it returns
 * at once, and the callback runs after all tasks end, whether or not they succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ObmeLor.Clients;

namespace ObmeLor.Core;

public class MultiSave
{
    public void Clear()
    {
        _updates.Clear();
    }

    public void Add(Entity entity)
    {
        Add(entity.GetType(), entity);
    }

    public void Add(Type type, params Entity[] entities)
    {
        if (!_updates.ContainsKey(type))
        {
            _updates[type] = new List<Entity>();
        }

        _updates[type].AddRange(entities);
    }
        
    private readonly Dictionary<Type, List<Entity>> _updates = new Dictionary<Type, List<Entity>>();


    public void Save(Action<MultiSave>? callback = null, string? history = "")
    {
        var tasks = new List<Task>();
        foreach (var type in _updates.Keys)
        {
            var task = Task.Run(() =>
            {
                ClientFactory.CreateClient(type).Save(_updates[type], history);
            });
            tasks.Add(task);
        }

        if (callback != null)
        {
            Task.WhenAll(tasks.ToArray()).ContinueWith(t => callback(this));
        }
        else
        {
            Task.WaitAll(tasks.ToArray());
        }
    }
}
