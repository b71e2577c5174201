using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObmeLor.Core;

namespace ObmeLor.Clients
{
    /// <summary>
    /// A Client which operates with typed Entity, and thus also implements IQueryProvider{TEntity}
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    public class Client<TEntity> : Client, IDisposable where TEntity : Entity, IRemotable, new()
    {
        /// <summary>
        /// Shared per entity type rather than per instance, so every Client&lt;TEntity&gt; routes
        /// queries through the same provider object.
        /// </summary>
        public static IQueryProvider<TEntity> Provider { get; private set; } = new ClientQueryProvider<TEntity>();

        /// <summary>
        /// The underlying Client implementation used to execute Queries and Saves.
        /// </summary>
        private IClient<TEntity> _client;
        public Client()
        {
            // The concrete transport is chosen once at construction; every later call on this
            // instance goes through the same underlying client.
            _client = ClientFactory.CreateClient<TEntity>();
        }
        
        #region IDisposable Implementation
        /// <summary>
        /// Disposes the client
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        #region IQueryProvider Implementation

        /// <summary>
        /// Performs a Query against a server
        /// 
        /// The Query is a read-only action, it does not perform any writes to the underlying database
        /// 
        /// <seealso cref="ClientFactory.CreateClient{TEntity}"/>
        /// <seealso cref="BaseClientQueryProvider"/>
        /// </summary>
        /// <param name="filter">A <see cref="Filter{TEntity}"/> rule set</param>
        /// <param name="columns">A collection of <see cref="Column{TEntity}"/> which determines what properties are returned by the Query, a null value refers to all properties</param>
        /// <param name="orderby">A collection of <see cref="SortOrder{TEntity}"/> which describes how to order the results of the Query</param>
        /// <param name="range">A <see cref="CoreRange"/> consisting of the Skip and Count limits on the query, a start of 0 and a max count of int.MaxValue is considered all values</param>
        /// <returns>A <see cref="CoreTable"/> containing the results of the Query</returns>
        public CoreTable Query(Filter<TEntity> filter = null, Columns<TEntity> columns = null, SortOrder<TEntity> orderby = null, CoreRange range = null)
        {
            // Every public call follows the same pattern: a RequestException is first reported
            // centrally through ClientFactory and then rethrown unchanged, so callers still see
            // the original exception and stack.
            try
            {
                // The profiler is disposed when the method exits, including on exceptions, so
                // failed queries are timed too.
                using var timer = new Profiler<TEntity>(false, "Query");
                // A null column set means all properties, so there is nothing to prune in that
                // case.
                if (columns != null)
                {
                    // ToArray takes a snapshot before removal, because removing from the
                    // collection while enumerating it would break the enumeration. Non-persistable
                    // properties have no stored value on the server, so asking for them would be
                    // meaningless.
                    foreach (var column in columns.Where(x => !x.PropertyDefinition.IsPersistable).ToArray())
                    {
                        // This mutates the caller's Columns object; the same instance passed again
                        // will already lack these columns.
                        columns.Remove(column.Property);
                    }
                }
                var result = _client.Query(filter, columns, orderby, range);
                timer.Log(result.Rows.Count);
                return result;
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }
        
        /// <summary>
        /// Performs a Query against a server, using non-strongly typed interfaces
        /// </summary>
        /// <param name="filter">A <see cref="Filter{TEntity}"/> rule set</param>
        /// <param name="columns">A collection of <see cref="Column{TEntity}"/> which determines what properties are returned by the Query, a null value refers to all properties</param>
        /// <param name="sortOrder">A collection of <see cref="SortOrder{TEntity}"/> which describes how to order the results of the Query</param>
        /// <param name="range">A <see cref="CoreRange"/> consisting of the Skip and Count limits on the query, a start of 0 and a max count of int.MaxValue is considered all values</param>
        /// <returns>A <see cref="CoreTable"/> containing the results of the Query</returns>
        public override CoreTable Query(IFilter filter = null, IColumns columns = null, ISortOrder sortOrder = null, CoreRange range = null)
        {
            // The "as" casts turn an argument of the wrong generic type into null, which the typed
            // overload treats as no filter, all columns, or no ordering, rather than failing.
            return Query(filter as Filter<TEntity>, columns as Columns<TEntity>, sortOrder as SortOrder<TEntity>, range);
        }

        /// <inheritdoc/>
        public override Task<CoreTable> QueryAsync(IFilter filter = null, IColumns columns = null, ISortOrder sortOrder = null, CoreRange range = null)
        {
            // Unlike the synchronous path, this skips column pruning, profiling and central error
            // reporting, and passes straight through to the underlying client.
            return _client.QueryAsync(
                filter as Filter<TEntity>,
                columns as Columns<TEntity>,
                sortOrder as SortOrder<TEntity>,
                range
            );
        }

        /// <summary>
        /// Performs a delayed query against the client
        /// </summary>
        /// <param name="filter">A <see cref="Filter{TEntity}"/> rule set</param>
        /// <param name="columns">A collection of <see cref="Column{TEntity}"/> which determines what properties are returned by the Query, a null value refers to all properties</param>
        /// <param name="sort">A collection of <see cref="SortOrder{TEntity}"/> which describes how to order the results of the Query</param>
        /// <param name="range">A <see cref="CoreRange"/> consisting of the Skip and Count limits on the query, a start of 0 and a max count of int.MaxValue is considered all values</param>
        /// <param name="callback">A function which takes in the results of the query when the query has finished executing. It also takes an exception, in case the query failed for any reason</param>
        public void Query(Filter<TEntity> filter, Columns<TEntity> columns, SortOrder<TEntity> sort, CoreRange range, Action<CoreTable, Exception> callback)
        {
            try
            {
                // Not in a using block, because the query finishes later; the timer is only logged
                // from inside the callback.
                var timer = new Profiler<TEntity>(false, "Query"); 
                _client.Query(filter, columns, sort, range, (c, e) =>
                {
                    // A null table means the query failed, so -1 is logged as the row count to
                    // mark the failure.
                    timer.Log(c != null ? c.Rows.Count : -1);
                    callback?.Invoke(c, e);
                });
            }
            catch (RequestException e)
            {
                // Only exceptions thrown while dispatching are caught here; failures that happen
                // later reach the callback as its Exception argument instead.
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }
        #endregion

        #region ICrudProvider Implementation

        /// <summary>
        /// Loads entities from the server, based on a Filter, a Sort order, and a Range
        /// 
        /// This is equivalent to <see cref="Query"/> casted to a typed array of TEntities
        /// <seealso cref="Client{TEntity}.Query">Client.Query</seealso>
        /// </summary>
        /// <param name="filter">A <see cref="Filter{TEntity}"/> rule set</param>
        /// <param name="sort">A collection of <see cref="SortOrder{TEntity}"/> which describes how to order the results of the Query</param>
        /// <param name="range">A <see cref="CoreRange"/> consisting of the Skip and Count limits on the query, a start of 0 and a max count of int.MaxValue is considered all values</param>
        /// <returns>An array of TEntities</returns>
        public TEntity[] Load(Filter<TEntity> filter = null, SortOrder<TEntity> sort = null, CoreRange range = null)
        {
            try
            {
                using var timer = new Profiler<TEntity>(false, "Load");
                var result = _client.Load(filter, sort, range);
                foreach (var item in result)
                {
                    // Freshly loaded entities are marked unchanged, so values set during
                    // deserialization are not treated as pending edits on a later save.
                    item.CommitChanges();
                }
                timer.Log(result.Length);
                return result;
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Performs a delayed query against the client
        /// </summary>
        /// <param name="filter">A <see cref="Filter{TEntity}"/> rule set</param>
        /// <param name="sort">A collection of <see cref="SortOrder{TEntity}"/> which describes how to order the results of the Query</param>
        /// <param name="range">A <see cref="CoreRange"/> consisting of the Skip and Count limits on the query, a start of 0 and a max count of int.MaxValue is considered all values</param>
        /// <param name="callback">A function which takes in the results of the query when the query has finished executing. It also takes an exception, in case the query failed for any reason</param>
        public void Load(Filter<TEntity> filter, SortOrder<TEntity> sort, CoreRange range, Action<TEntity[], Exception> callback)
        {
            try
            {
                // Disposed manually in the callback with the item count, or -1 when the load
                // failed and the array is null.
                var timer = new Profiler<TEntity>(false, "Load");
                _client.Load(filter, sort, range, (i, e) =>
                { 
                    timer.Dispose(i != null ? i.Length : -1); 
                    callback?.Invoke(i, e); 
                });
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Saves an entity to the server
        /// </summary>
        /// <param name="entity">The entity to save</param>
        /// <param name="auditNote">A note about the save reason, for auditing purposes</param>
        /// <exception cref="ClientException">Thrown when there's an exception on the server side, as well as serialization issues</exception>
        public override void Save(Entity entity, string auditNote)
        {
            try
            {
                // If the entity is not a TEntity, the cast yields null and the typed Save receives
                // null.
                Save(entity as TEntity, auditNote);
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Saves a list of entities to the server
        /// </summary>
        /// <param name="entities">A list of entities to save</param>
        /// <param name="auditNote">A note about the save reason, for auditing purposes</param>
        /// <exception cref="ClientException">Thrown when there's an exception on the server side, as well as serialization issues</exception>
        public override void Save(IEnumerable<Entity> entities, string auditNote)
        {
            try
            {
                // Cast is lazy; an element of the wrong type throws InvalidCastException when the
                // typed overload materializes the sequence, not here.
                Save(entities.Cast<TEntity>(), auditNote);
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Performs a save on the client
        /// </summary>
        /// <param name="entity">The entity to save</param>
        /// <param name="auditnote">A note about the save reason, for auditing purposes</param>
        /// <exception cref="ClientException">Thrown when there's an exception on the server side, as well as serialization issues</exception>
        public void Save(TEntity entity, string auditnote = "")
        {
            try
            {
                using var timer = new Profiler<TEntity>(true, "Save");
                // The audit stamp is set locally before sending, so the server receives it as part
                // of the entity. Local time is used, not UTC.
                entity.LastUpdate = DateTime.Now;
                entity.LastUpdateBy = ClientFactory.UserID;
                _client.Save(entity, auditnote);
                // Changes are committed only after the server call returns; if it throws, the
                // entity keeps its pending changes and can be saved again.
                entity.CommitChanges();
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Performs a delayed save on the client
        /// </summary>
        /// <param name="entity">The entity to save</param>
        /// <param name="auditnote">A note about the save reason, for auditing purposes</param>
        /// <param name="callback">A function which takes in the result of the save operation, and any exceptions generated</param>
        public void Save(TEntity entity, string auditnote, Action<TEntity, Exception> callback)
        {
            try
            {
                // Unlike the synchronous single Save, this path does not stamp LastUpdate or
                // LastUpdateBy and does not commit changes; the callback receives the entity the
                // server returned.
                var timer = new Profiler<TEntity>(false, "Save"); 
                _client.Save(entity, auditnote, (i, c) =>
                {
                    timer.Dispose(); 
                    callback?.Invoke(i, c);
                });
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Performs a save of a number of entities
        /// </summary>
        /// <param name="entities">A collection of entities to save</param>
        /// <param name="auditnote">A note about the save reason, for auditing purposes</param>
        public void Save(IEnumerable<TEntity> entities, string auditnote = "")
        {
            try
            {
                using var timer = new Profiler<TEntity>(false, "Save");
                // Materialized once so the sequence is not enumerated twice, once for the length
                // check and once for the send.
                var items = entities.AsArray();
                // An empty collection never contacts the server, but it is still timed and logged
                // with a count of 0.
                if (items.Length > 0)
                    _client.Save(items, auditnote);
                timer.Log(items.Length);
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Performs a delayed save of a number of entities
        /// </summary>
        /// <param name="entities">A collection of entities to save</param>
        /// <param name="auditnote">A note about the save reason, for auditing purposes</param>
        /// <param name="callback">A function which takes in the result of the save operation, and any exceptions generated</param>
        public void Save(IEnumerable<TEntity> entities, string auditnote, Action<IEnumerable<TEntity>, Exception> callback)
        {
            try
            {
                var timer = new Profiler<TEntity>(false, "Save"); 
                var items = entities.AsArray();
                // For empty input the callback runs synchronously on the caller's thread, with the
                // original empty array and no exception.
                if (items.Any())
                    _client.Save(items, auditnote, (i, e) =>
                    {
                        // This assumes the callback gets a non-null sequence even on failure; a
                        // null would throw here before the caller's callback runs.
                        timer.Dispose(i.Count());  
                        callback?.Invoke(i, e);
                    });
                else
                { 
                    timer.Dispose(0); 
                    callback?.Invoke(items, null); 
                }
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Performs a delete operation on an entity
        /// </summary>
        /// <param name="entity">The entity to delete</param>
        /// <param name="auditnote">A note about the delete reason, for auditing purposes</param>
        public void Delete(TEntity entity, string auditnote)
        {
            try
            {
                // The profiler is disposed at method exit, so it measures the whole round trip to
                // the server.
                using var timer = new Profiler<TEntity>(true, "Delete");
                _client.Delete(entity, auditnote);
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Performs a delayed delete operation on an entity
        /// </summary>
        /// <param name="entity">The entity to delete</param>
        /// <param name="auditnote">A note about the delete reason, for auditing purposes</param>
        /// <param name="callback">A function which takes in the result of the delete operation, and any exceptions generated</param> 
        public void Delete(TEntity entity, string auditnote, Action<TEntity, Exception> callback)
        {
            try
            {
                var timer = new Profiler<TEntity>(true, "Delete");
                _client.Delete(entity, auditnote, (i, e) =>
                {
                    timer.Dispose();
                    callback?.Invoke(i, e);
                });
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Performs a delete operation on a collection of entities
        /// </summary>
        /// <param name="entities">The identities to delete</param>
        /// <param name="auditnote">A note about the delete reason, for auditing purposes</param>
        public void Delete(IEnumerable<TEntity> entities, string auditnote = "")
        {
            try
            {
                using var timer = new Profiler<TEntity>(false, "Delete");
                var items = entities.AsArray();
                // Unlike Save, an empty collection is still sent to the underlying client.
                _client.Delete(items, auditnote);
                timer.Log(items.Length);
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Performs a delayed delete operation on a collection of entities
        /// </summary>
        /// <param name="entities">The entities to delete</param>
        /// <param name="auditnote">A note about the delete reason, for auditing purposes</param>
        /// <param name="callback">A function which takes in the result of the delete operation, and any exceptions generated</param>
        public void Delete(IEnumerable<TEntity> entities, string auditnote, Action<IList<TEntity>, Exception> callback)
        {
            try
            {
                var timer = new Profiler<TEntity>(false, "Delete");
                var items = entities.AsArray();
                _client.Delete(items, auditnote, (i, e) =>
                {
                    // The count comes from the list the callback receives; a null list would throw
                    // before the caller's callback runs.
                    timer.Dispose(i.Count);
                    callback?.Invoke(i, e);
                });
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Performs a delete operation on a collection of entities
        /// </summary>
        /// <param name="entities">A collection of entities to delete</param>
        /// <param name="auditNote">A note about why the entities are being deleted, for auditing purposes</param>
        public override void Delete(IEnumerable<Entity> entities, string auditNote)
        {
            try
            {
                Delete(entities.Cast<TEntity>(), auditNote);
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// A list of entity types which the underlying client supports.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> SupportedTypes()
        {
            try
            {
                // Uses the untyped Profiler because this call is not tied to a single entity type.
                using var timer = new Profiler(true, "SupportedTypes");
                return _client.SupportedTypes();
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

        /// <summary>
        /// Returns information about the database that the server is connected to
        /// </summary>
        /// <returns></returns>
        public DatabaseInfo Info()
        {
            try
            {
                using var timer = new Profiler(true, "Info");
                return _client.Info();
            }
            catch (RequestException e)
            {
                ClientFactory.RaiseRequestError(e);
                throw;
            }
        }

    }
}
