/*
 * Batches several queries under distinct keys and runs them in parallel. Add registers an
 * IQueryDef per key, and Query or QueryAsync sends each one to a client created for the query's
 * entity type and stores the returned table on the matching entry. Get, Results and Set then read
 * or replace those stored tables. The generic overloads use typeof(T) as the key, so they allow
 * one query per entity type. Get needs a completed run or a Set for its key, because it throws
 * while no result is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ObmeLor.Clients;

namespace ObmeLor.Core;

public class MultiQuery
{
    
    /// <summary>
    /// Holds one registered query with its key and the table from the last run, which is null until
    /// a run or Set stores one.
    /// </summary>
    private class InternalQueryDef
    {
        public object Key { get; set; }
        public IQueryDef Query { get; set; }
        
        public CoreTable? Result { get; set; }

        public InternalQueryDef(object key, IQueryDef query)
        {
            Key = key;
            Query = query;
        }
    }

    /// <summary>
    /// Counts registered queries, whether or not they have results.
    /// </summary>
    public int Count => _queries.Count;

    private readonly List<InternalQueryDef> _queries = new List<InternalQueryDef>();

    /// <summary>
    /// Add rejects repeated keys, so each query appears once in the dictionary.
    /// </summary>
    public Dictionary<object, IQueryDef> Definitions()
    {
        var result = new Dictionary<object, IQueryDef>();
        foreach (var query in _queries)
        {
            result[query.Key] = query.Query;
        }

        return result;
    }

    /// <summary>
    /// Yields only queries that have a stored table, in the order they were added.
    /// </summary>
    public IEnumerable<KeyValuePair<object, CoreTable>> Results()
    {
        foreach (var query in _queries)
        {
            if(query.Result != null)
                yield return new KeyValuePair<object, CoreTable>(query.Key, query.Result);
        }    
    }
    
    /// <summary>
    /// Removes the queries together with their results.
    /// </summary>
    public void Clear()
    {
        _queries.Clear();
    }

    public void Add(IQueryDef query, object key)
    {
        if(key == null)
        {
            throw new Exception("MultiQuery Key many not be null");
        }
        // Keys are compared with Equals, so two generic Adds for the same entity type collide
        // here.
        if (_queries.Any(x => Equals(x.Key, key)))
        {
            throw new Exception("Key already exists");
        }

        _queries.Add(new InternalQueryDef(key, query));
    }

    /// <summary>
    /// Each query runs on the thread pool. Without a callback this blocks until all finish, and a
    /// failure rethrows as AggregateException. With a callback it returns immediately. The
    /// continuation then runs whatever the outcome, only queries that succeeded get a result, and
    /// the callback runs on a pool thread.
    /// </summary>
    public void Query(Action<MultiQuery>? callback = null)
    {
        var tasks = new Dictionary<object, Task<CoreTable>>();
        foreach(var query in _queries)
        {
            // Each foreach iteration has its own query variable, so every task runs its own
            // definition.
            tasks[query.Key] = Task.Run(() =>
                Client.Create(query.Query.Type).Query(query.Query.Filter, query.Query.Columns,
                    query.Query.SortOrder, query.Query.Range));
        }

        if (callback == null)
        {
            var array = tasks.Values.Cast<Task>().ToArray();
            Task.WaitAll(array);
            foreach (var query in _queries)
            {
                if (tasks.TryGetValue(query.Key, out var task))
                {
                    query.Result = task.Result;
                }
            }
        }
        else
        {
            // Async handling
            Task.WhenAll(tasks.Values.ToArray()).ContinueWith(t => {
                foreach (var query in _queries)
                {
                    // Only tasks that ran to completion store a result, so failed or cancelled
                    // queries keep their earlier Result, which may be null.
                    if (tasks.TryGetValue(query.Key, out var task) && task.Status == TaskStatus.RanToCompletion)
                    {
                        query.Result = task.Result;
                    }
                }
                callback(this);
            });
        }
    }
    
    public async Task QueryAsync()
    {
        var tasks = new Dictionary<object, Task<CoreTable>>();
        foreach(var query in _queries)
        {
            // Each client's async query starts at once, so all of them are running before the
            // await.
            tasks[query.Key] = Client.Create(query.Query.Type).QueryAsync(query.Query.Filter, query.Query.Columns,
                query.Query.SortOrder, query.Query.Range);
        }

        // If any query fails, the await throws and no result from this run is stored.
        await Task.WhenAll(tasks.Values).ConfigureAwait(false);
        foreach (var query in _queries)
        {
            if (tasks.TryGetValue(query.Key, out var task))
            {
                query.Result = task.Result;
            }
        }
    }

    public bool Contains(object key)
    {
        return _queries.Any(x => Equals(x.Key, key));
    }

    public CoreTable Get(object key)
    {
        // Throws for an unknown key, and also for a known key that has no result yet.
        var result = _queries.FirstOrDefault(x => Equals(x.Key, key)) ?? throw new Exception("Key does not exist");
        if (result.Result == null)
            throw new Exception("No result available");
        return result.Result;
    }
    
    public void Set(object key, CoreTable table)
    {
        // Replaces the stored table for an existing key without running its query, and an unknown
        // key throws.
        var result = _queries.FirstOrDefault(x => Equals(x.Key, key)) ?? throw new Exception("Key does not exist");
        result.Result = table;
    }
    
    
    public void Add<T>(QueryDef<T> query) where T: Entity, IRemotable, IPersistent, new()
    {
        Add(query, typeof(T));
    }

    public void Add<T>(Filter<T>? filter = null, Columns<T>? columns = null, SortOrder<T>? sort = null, CoreRange? range = null) where T : Entity, IRemotable, IPersistent, new()
    {
        Add(new QueryDef<T>(filter, columns, sort, range), typeof(T));
    }

    public CoreTable Get<T>()
    {
        return Get(typeof(T));
    }

    public bool Contains<T>()
    {
        return Contains(typeof(T));
    }
}
