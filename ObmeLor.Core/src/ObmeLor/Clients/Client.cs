/*
 * Static front end for talking to the data server. Each generic Query, Save and Delete overload
 * creates a new Client<TEntity> and forwards to it in plain, callback or Task.Run form, so no
 * state is kept between calls. Calls that are not tied to an entity type (QueryMultiple, Validate,
 * Check2FA, Ping, Info, Version, ReleaseNotes, Installer) go through CheckClient. Each of those
 * reports a RequestException to ClientFactory.RaiseRequestError and rethrows it, and all of them
 * except Ping time the call with a Profiler. EnsureColumns fills in only the columns an entity
 * lacks, and Factory and Create build generic providers and clients from a runtime Type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using ObmeLor.Core;

namespace ObmeLor.Clients;

public abstract class Client
{
    /// <summary>
    /// A single shared factory instance, created once per process and handed out to every caller.
    /// </summary>
    public static IQueryProviderFactory Factory { get; } = new _Factory();
        
    class _Factory : ObmeLor.Core.IQueryProviderFactory
    {
        /// <summary>
        /// Fixed at false, so every provider this factory creates has ExcludeCustomProperties
        /// turned off.
        /// </summary>
        public bool ExcludeCustomProperties { get { return false; } }

        public ObmeLor.Core.IQueryProvider Create(Type T)
        {
            // MakeGenericType closes ClientQueryProvider<> over the runtime type, and it throws
            // ArgumentException if T breaks that class's generic constraints.
            var result = Activator.CreateInstance(typeof(ClientQueryProvider<>).MakeGenericType(T))  as ObmeLor.Core.IQueryProvider;
            result.ExcludeCustomProperties = ExcludeCustomProperties;
            return result;
        }
    }                 

    /// <summary>
    /// Untyped instance API, with the entity type fixed when the subclass is created, so callers
    /// that only hold a Type (see Create) can still query, save and delete.
    /// </summary>
    public abstract CoreTable Query(IFilter filter = null, IColumns columns = null, ISortOrder sortOrder = null, CoreRange range = null);
    public abstract Task<CoreTable> QueryAsync(IFilter filter = null, IColumns columns = null, ISortOrder sortOrder = null, CoreRange range = null);
    public abstract void Save(Entity entity, string auditNote);
    public abstract void Save(IEnumerable<Entity> entity, string auditNote);
    public abstract void Delete(IEnumerable<Entity> entity, string auditNote);

    /// <summary>
    /// Server-level calls go through a client typed on User because they do not depend on any
    /// particular entity type.
    /// </summary>
    private static IClient CheckClient()
    {
        return ClientFactory.CreateClient<User>();
    }

    public static void EnsureColumns<TEntity>(TEntity entity, Columns<TEntity> columns) where TEntity : Entity, IRemotable, new()
    {
        // An entity with an empty ID has no stored row to load from, so it is left unchanged.
        if (entity.ID == Guid.Empty)
            return;
        // Keeps only the requested columns the entity does not already hold, so columns that are
        // already loaded are neither fetched again nor overwritten.
        var missing = Columns.None<TEntity>().AddRange(columns.Where(x => !entity.HasColumn(x.Property)));
        if (missing.Count > 0)
        {
            var filter = Filter<TEntity>.Where(_ => _.ID).IsEqualTo(entity.ID);
            // Resolves to the static Query<TEntity> below; if no row matches the ID, the entity is
            // left as it was.
            Query(filter, missing).Rows.FirstOrDefault()?.FillObject(entity);
        }
    }
    
    public static void EnsureColumns<TEntity>(ICollection<TEntity> entities, Columns<TEntity> columns) where TEntity : Entity, IRemotable, new()
    {
        // A column counts as missing if any entity lacks it, so every entity is queried for the
        // union: if A lacks Name and B lacks Code, both rows are fetched with Name and Code.
        var missing = Columns.None<TEntity>().AddRange(columns.Where(x => entities.Any(entity => !entity.HasColumn(x.Property))));
        if (missing.Count > 0)
        {
            // Entities with an empty ID are still used for the column check above, but they are
            // left out of the query because they have no row.
            var ids = entities.Select(x => x.ID).Where(x => x != Guid.Empty).ToArray();
            if (ids.Length == 0)
                return;
            
            // Include the ID column in the query so we can fill the object
            missing.Add(x => x.ID);
            
            var filter = Filter<TEntity>.Where(_ => _.ID).InList(ids);
            var result = Query(filter, missing);

            foreach (var row in result.Rows)
            {
                // The ID column read here is the one added just above, which is what ties each
                // returned row back to an entity.
                var id = row.Get<TEntity, Guid>(x => x.ID, true);
                // If the collection holds two entities with the same ID, only the first is filled,
                // and rows whose ID matches no entity are skipped.
                var entity = entities.FirstOrDefault(x => x.ID == id);
                if (entity != null)
                    row?.FillObject(entity);
            }
        }
    }

    public static CoreTable Query<TEntity>(Filter<TEntity> filter = null, Columns<TEntity> columns = null, SortOrder<TEntity> orderby = null, CoreRange range = null)
        where TEntity : Entity, IRemotable, new()
    {
        // A new proxy for every call, so concurrent callers never share a client instance.
        Client<TEntity> proxy = new Client<TEntity>();
        return proxy.Query(filter, columns, orderby, range);
    }

    public static Task<CoreTable> QueryAsync<TEntity>(Filter<TEntity> filter = null, Columns<TEntity> columns = null, SortOrder<TEntity> orderby = null, CoreRange range = null)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        // Runs the synchronous Query on the thread pool, so any exception comes back through the
        // returned task instead of being thrown here.
        return Task.Run(() => proxy.Query(filter, columns, orderby, range));
    }
    
    public static void Query<TEntity>(Filter<TEntity> filter, Columns<TEntity> columns, SortOrder<TEntity> orderby, CoreRange range, Action<CoreTable, Exception> callback)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        proxy.Query(filter, columns, orderby, range, callback);
    }

    /// <summary>
    /// Same as the callback overload above, but with no range limit.
    /// </summary>
    public static void Query<TEntity>(Filter<TEntity> filter, Columns<TEntity> columns, SortOrder<TEntity> orderby, Action<CoreTable, Exception> callback)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        proxy.Query(filter, columns, orderby, null, callback);
    }

    public static void Save<TEntity>(TEntity entity, string auditNote)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        proxy.Save(entity, auditNote);
    }

    public static void Save<TEntity>(IEnumerable<TEntity> entities, string auditNote)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        proxy.Save(entities, auditNote);
    }

    public static Task SaveAsync<TEntity>(TEntity entity, string auditNote)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        // Wraps the synchronous Save in Task.Run, and the same pattern is used for every Async
        // overload in this class.
        return Task.Run(() => proxy.Save(entity, auditNote));
    }

    public static Task SaveAsync<TEntity>(IEnumerable<TEntity> entities, string auditNote)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        return Task.Run(() => proxy.Save(entities, auditNote));
    }

    public static void Save<TEntity>(TEntity entity, string auditNote, Action<TEntity, Exception> callback)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        proxy.Save(entity, auditNote, callback);
    }

    public static void Save<TEntity>(IEnumerable<TEntity> entities, string auditNote, Action<IEnumerable<TEntity>, Exception> callback)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        proxy.Save(entities, auditNote, callback);
    }

    public static void Delete<TEntity>(TEntity entity, string auditNote)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        proxy.Delete(entity, auditNote);
    }

    public static void Delete<TEntity>(TEntity entity, string auditNote, Action<TEntity, Exception> callback)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        proxy.Delete(entity, auditNote, callback);
    }

    public static Task DeleteAsync<TEntity>(TEntity entity, string auditNote)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        return Task.Run(() => proxy.Delete(entity, auditNote));
    }

    public static Task DeleteAsync<TEntity>(IEnumerable<TEntity> entities, string auditNote)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        return Task.Run(() => proxy.Delete(entities, auditNote));
    }
        
    public static void Delete<TEntity>(IEnumerable<TEntity> entities, string auditNote)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        proxy.Delete(entities, auditNote);
    }

    /// <summary>
    /// Unlike the single-entity Delete, this callback receives the entities as an IList.
    /// </summary>
    public static void Delete<TEntity>(IEnumerable<TEntity> entities, string auditNote, Action<IList<TEntity>, Exception> callback)
        where TEntity : Entity, IRemotable, new()
    {
        Client<TEntity> proxy = new Client<TEntity>();
        proxy.Delete(entities, auditNote, callback);
    }

    public static void QueryMultiple(Action<Dictionary<string, CoreTable>, Exception> callback, Dictionary<string, IQueryDef> queries)
    {
        try
        {
            // The timer is disposed by the using block when the call returns, and it is also
            // disposed from the callback with the total row count.
            using (var timer = new Profiler(false, "QueryMultiple"))
            {
                CheckClient().QueryMultiple((result, e) =>
                    {
                        // Sums the rows across all returned tables, so tables of 3 and 5 rows log
                        // 8; -1 is logged when the result is null.
                        timer.Dispose(result != null ? result.Sum(x => x.Value.Rows.Count) : -1);
                        callback?.Invoke(result,e);
                    }, queries);
            }
        }
        catch (RequestException e)
        {
            // Only a RequestException thrown while the call is being made reaches this handler; an
            // error passed to the callback goes straight to the caller's callback.
            ClientFactory.RaiseRequestError(e);
            throw;
        }
    }

    public static QueryMultipleResults QueryMultiple(params IKeyedQueryDef[] queries)
    {
        // ToDictionary keys each query by its Key, so two queries with the same key throw
        // ArgumentException before any request is sent.
        return new QueryMultipleResults(QueryMultiple(queries.ToDictionary(x => x.Key, x => (IQueryDef)x)));
    }

    public static void QueryMultiple(Action<QueryMultipleResults, Exception> callback, params IKeyedQueryDef[] queries)
    {
        // The results are wrapped only when they are non-null; otherwise the callback gets null
        // together with the error.
        QueryMultiple((results,e) => 
            {
                if (results != null)
                    callback?.Invoke(new QueryMultipleResults(results), e);
                else
                    callback?.Invoke(null, e);
            }, queries.ToDictionary(x => x.Key, x => (IQueryDef)x));
    }

    public static QueryMultipleResults QueryMultiple(IEnumerable<IKeyedQueryDef> queries)
    {
        return new QueryMultipleResults(QueryMultiple(queries.ToDictionary(x => x.Key, x => (IQueryDef)x)));
    }

    public static void QueryMultiple(Action<QueryMultipleResults, Exception> callback, IEnumerable<IKeyedQueryDef> queries)
    {
        QueryMultiple((results,e) => 
            {
                if (results != null)
                    callback?.Invoke(new QueryMultipleResults(results), e);
                else
                    callback?.Invoke(null, e);
            }, queries.ToDictionary(x => x.Key, x => (IQueryDef)x));
    }

    public static async Task<QueryMultipleResults> QueryMultipleAsync(IEnumerable<IKeyedQueryDef> queries)
    {
        // Awaits the dictionary-based async overload and then wraps its tables for keyed lookup.
        return new QueryMultipleResults(await QueryMultipleAsync(queries.ToDictionary(x => x.Key, x => (IQueryDef)x)));
    }

    public static Dictionary<string, CoreTable> QueryMultiple(Dictionary<string, IQueryDef> queries)
    {
        try
        {
            using (var timer = new Profiler(false, "QueryMultiple"))
            {
                var results = CheckClient().QueryMultiple(queries);
                // The row total is logged before the results are returned, and an empty dictionary
                // logs 0.
                timer.Log(results.Sum(x => x.Value.Rows.Count));
                return results;
            }
        }
        catch (RequestException e)
        {
            ClientFactory.RaiseRequestError(e);
            throw;
        }
    }

    public static Task<Dictionary<string, CoreTable>> QueryMultipleAsync(Dictionary<string, IQueryDef> queries)
    {
        // The whole request, including error reporting, runs on the thread pool, and the rethrown
        // exception faults the returned task.
        return Task.Run(() =>
        {
            try
            {
                using (var timer = new Profiler(false, "QueryMultipleAsync"))
                {
                    var results = CheckClient().QueryMultiple(queries);
                    timer.Log(results.Sum(x => x.Value.Rows.Count));
                    return results;
                }
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        });
    }
        
    public static IValidationData Validate(Guid session)
    {
        try
        {
            // The Profiler here is created with true, unlike the QueryMultiple timers, and it
            // wraps only the remote call.
            using (new Profiler(true, "Validate"))
                return CheckClient().Validate(session);
        }
        catch (RequestException e)
        {
            ClientFactory.RaiseRequestError(e);
            throw;
        }
    }
    
    /// <summary>
    /// When no session is passed, the default new Guid() sends Guid.Empty.
    /// </summary>
    public static IValidationData Validate(string pin, Guid session = new Guid())
    {
        try
        {
            using (new Profiler(true, "Validate"))
                return CheckClient().Validate(pin, session);
        }
        catch (RequestException e)
        {
            ClientFactory.RaiseRequestError(e);
            throw;
        }
    }
    
    public static IValidationData Validate(string userid, string password, Guid session = new Guid())
    {
        try
        {
            using (new Profiler(true, "Validate"))
                return CheckClient().Validate(userid, password, session);
        }
        catch (RequestException e)
        {
            ClientFactory.RaiseRequestError(e);
            throw;
        }
    }
    
    /// <summary>
    /// The session is nullable here, so it is passed as null rather than Guid.Empty when the caller
    /// omits it.
    /// </summary>
    public static bool Check2FA(string code, Guid? session = null)
    {
        try
        {
            using (new Profiler(true, "Check2FA"))
                return CheckClient().Check2FA(code, session);
        }
        catch (RequestException e)
        {
            ClientFactory.RaiseRequestError(e);
            throw;
        }
    }

    public static bool Ping()
    {
        try
        {
            // The only server call without a Profiler, but it is still reported and rethrown on
            // RequestException.
            return CheckClient().Ping();
        }
        catch (RequestException e)
        {
            ClientFactory.RaiseRequestError(e);
            throw;
        }
    }
    
    public static DatabaseInfo Info()
    {
        try
        {
            using (new Profiler(true, "Info"))
                return CheckClient().Info();
        }
        catch (RequestException e)
        {
            ClientFactory.RaiseRequestError(e);
            throw;
        }
    }

    public static string Version()
    {
        try
        {
            using (new Profiler(true, "Version"))
                return CheckClient().Version();
        }
        catch (RequestException e)
        {
            ClientFactory.RaiseRequestError(e);
            throw;
        }
    }

    public static string ReleaseNotes()
    {
        try
        {
            using (new Profiler(true, "ReleaseNotes"))
                return CheckClient().ReleaseNotes();
        }
        catch (RequestException e)
        {
            ClientFactory.RaiseRequestError(e);
            throw;
        }
    }

    public static byte[] Installer()
    {
        try
        {
            // Returns the installer as one byte array held in memory; InstallerStream below
            // returns a Stream instead.
            using (new Profiler(true, "Installer"))
                return CheckClient().Installer();
        }
        catch (RequestException e)
        {
            ClientFactory.RaiseRequestError(e);
            throw;
        }
    }
    
    public static Stream InstallerStream()
    {
        try
        {
            // The Profiler measures only how long the stream takes to obtain, and the stream is
            // not disposed here, so the caller must dispose it.
            using (new Profiler(true, "InstallerStream"))
                return CheckClient().InstallerStream();
        }
        catch (RequestException e)
        {
            ClientFactory.RaiseRequestError(e);
            throw;
        }
    }
    
    public static Client Create(Type TEntity) 
    {
        // Closes Client<> over the given type by reflection; MakeGenericType throws
        // ArgumentException if the type breaks its constraints, such as needing a parameterless
        // constructor.
        return Activator.CreateInstance(typeof(Client<>).MakeGenericType(TEntity)) as Client;
    }
}
