/*
 * Loads missing entity columns on demand, and adapts an IProvider plus a user ID into the
 * IQueryProvider and IQueryProviderFactory interfaces. The EnsureColumns overloads query by ID
 * only for the columns the entity objects do not yet hold, and fill those columns in place.
 * ProviderQueryProvider forwards queries, saves and deletes to the wrapped provider, passing the
 * stored user ID to deletes. Its callback overloads run the same call inside a thread-pool task
 * and report the result or exception to the callback. ProviderQueryProviderFactory builds that
 * adapter for a Type known only at run time, using reflection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using ObmeLor.Core;
using IQueryProvider = ObmeLor.Core.IQueryProvider;

namespace ObmeLor.Database
{
    public static class ProviderExtensions
    {
        /// <summary>
        /// Fills in any requested columns the entity does not yet have by querying its row by ID;
        /// columns already present are not fetched again. If no row matches the ID, the entity is
        /// left unchanged.
        /// </summary>
        public static void EnsureColumns<TEntity>(this IProvider provider, TEntity entity, Columns<TEntity> columns)
            where TEntity : Entity, new()
        {
            // Keeps only the columns whose property the entity lacks; for example, asking for Name
            // and Code when Name is already loaded queries just Code.
            var missingColumns = Columns.None<TEntity>().AddRange(columns.Where(x => !entity.HasColumn(x.Property)));
            if (missingColumns.Count > 0)
            {
                // Load missing columns
                provider.Query<TEntity>(Filter<TEntity>.Where(x => x.ID).IsEqualTo(entity.ID), missingColumns)
                    .Rows
                    .FirstOrDefault()?
                    .FillObject(entity);
            }
        }
        /// <summary>
        /// Batch form: a single query loads the missing columns for all the entities, and each row
        /// is matched back to its entity by ID.
        /// </summary>
        public static void EnsureColumns<TEntity>(this IProvider provider, ICollection<TEntity> entities, Columns<TEntity> columns)
            where TEntity: Entity, IRemotable, new()
        {
            // A column counts as missing if any one entity lacks it, so that column is fetched for
            // every entity, including those that already had it.
            var missingColumns = Columns.None<TEntity>().AddRange(columns.Where(x => entities.Any(entity => !entity.HasColumn(x.Property))));
            if (missingColumns.Count > 0)
            {
                // ID is added so each returned row can be matched to its entity in the loop below.
                missingColumns.Add(x => x.ID);
                
                // The filter covers the IDs of all the entities, not only those missing columns.
                var _rows = provider.Query<TEntity>(Filter<TEntity>.Where(x => x.ID).InList(entities.Select(x => x.ID).ToArray()), missingColumns).Rows;
                foreach (var row in _rows)
                {
                    var id = row.Get<TEntity, Guid>(x => x.ID);
                    // Each row scans the collection linearly. Rows whose ID matches no entity are
                    // skipped, and if several entities share an ID only the first one is filled.
                    var entity = entities.FirstOrDefault(x => x.ID == id);
                    if (entity != null)
                    {
                        row?.FillObject(entity);
                    }
                }                
            }
        }

        #region IQueryProvider Extensions

        /// <summary>
        /// Create an <see cref="IQueryProvider{TEntity}"/> from an <see cref="IProvider"/> and a userID
        /// </summary>
        /// <param name="provider">The provider for the underlying data source</param>
        /// <param name="userID">The current user ID for security</param>
        /// <typeparam name="TEntity">The type of entity to query</typeparam>
        public static IQueryProvider<TEntity> QueryProvider<TEntity>(this IProvider provider, string userID)
            where TEntity: Entity, new()
        {
            return new ProviderQueryProvider<TEntity>(provider, userID);
        }

        /// <summary>
        /// Create an <see cref="IQueryProvider{TEntity}"/> from an <see cref="IStore{TEntity}"/>
        /// </summary>
        /// <param name="store">The store for access to the underlying data source and current user ID</param>
        /// <typeparam name="TEntity">The type of entity to query</typeparam>
        public static IQueryProvider<TEntity> QueryProvider<TEntity>(this IStore store)
            where TEntity : Entity, new()
        {
            return new ProviderQueryProvider<TEntity>(store.Provider, store.UserID);
        } 
        
        /// <summary>
        /// Adapter from IProvider to IQueryProvider&lt;TEntity&gt;. The synchronous members call
        /// the provider directly on the caller's thread, and the callback members do the same work
        /// inside Task.Run.
        /// </summary>
        private class ProviderQueryProvider<TEntity>: IQueryProvider<TEntity>
            where TEntity : Entity, new() 
        {
            private IProvider Provider;
            /// <summary>
            /// Passed to Provider.Delete; the saves and queries in this class do not use it.
            /// </summary>
            private string UserID;
            
            public ProviderQueryProvider(IProvider provider, string userID)
            {
                this.Provider = provider;
                this.UserID = userID;
            }
            
            public bool ExcludeCustomProperties { get; set; }

            public CoreTable Query(Filter<TEntity> filter = null, Columns<TEntity> columns = null, SortOrder<TEntity> sort = null,
                CoreRange range = null)
            {
                return Provider.Query(filter, columns: columns, sort: sort, range: range);
            }
            
            /// <summary>
            /// Returns at once, and the callback runs on a thread-pool thread. It receives the
            /// table and null on success, or null and the exception on failure. If the callback
            /// itself throws on success, that exception is caught and the callback is called again
            /// with it.
            /// </summary>
            public void Query(Filter<TEntity> filter, Columns<TEntity> columns, SortOrder<TEntity> sort, CoreRange range, Action<CoreTable, Exception> action)
            {
                Task.Run(() =>
                {
                    try
                    {
                        var result = Provider.Query(filter, columns: columns, sort: sort, range: range);
                        action(result, null);
                    }
                    catch (Exception ex)
                    {
                        action(null, ex);
                    }
                });
            }
            
            public void Delete(TEntity entity, string auditNote)
            {
                Provider.Delete(entity, UserID);
            }
            
            public void Delete(IEnumerable<TEntity> entities, string auditNote)
            {
                Provider.Delete(entities, UserID);
            }
            
            /// <summary>
            /// The callback gets the entity in both outcomes; its exception argument is null only
            /// on success.
            /// </summary>
            public void Delete(TEntity entity, string auditnote, Action<TEntity, Exception> callback)
            {
                Task.Run(() =>
                {
                    try
                    {
                        Provider.Delete(entity, UserID);
                        callback(entity, null);
                    }
                    catch (Exception ex)
                    {
                        callback(entity, ex);
                    }
                });
            }
            
            public void Delete(IEnumerable<TEntity> entities, string auditnote, Action<IList<TEntity>, Exception> callback)
            {
                // The sequence is turned into a list before the task starts, and that same object
                // is handed to both Provider.Delete and the callback.
                var ents = entities.AsIList();
                Task.Run(() =>
                {
                    try
                    {
                        Provider.Delete(ents, UserID);
                        callback(ents, null);
                    }
                    catch (Exception ex)
                    {
                        callback(ents, ex);
                    }
                });
            }
            
            /// <summary>
            /// Forwards to Provider.Save without the user ID.
            /// </summary>
            public void Save(TEntity entity, string auditNote)
            {
                Provider.Save(entity);
            }
            
            public void Save(IEnumerable<TEntity> entities, string auditNote)
            {
                Provider.Save(entities);
            }
            
            public void Save(TEntity entity, string auditnote, Action<TEntity, Exception> callback)
            {
                Task.Run(() =>
                {
                    try
                    {
                        Provider.Save(entity);
                        callback(entity, null);
                    }
                    catch (Exception ex)
                    {
                        callback(entity, ex);
                    }
                });
            }
            
            /// <summary>
            /// Follows the same pattern as the batch delete: the list is taken up front, and the
            /// callback receives it with either null or the caught exception.
            /// </summary>
            public void Save(IEnumerable<TEntity> entities, string auditnote, Action<IEnumerable<TEntity>, Exception> callback)
            {
                var ents = entities.AsIList();
                Task.Run(() =>
                {
                    try
                    {
                        Provider.Save(ents);
                        callback(ents, null);
                    }
                    catch (Exception ex)
                    {
                        callback(ents, ex);
                    }
                });
            }
            
            /// <summary>
            /// Untyped query: typeof(TEntity) is passed so the provider knows which entity the
            /// untyped filter, columns and sort apply to.
            /// </summary>
            public CoreTable Query(IFilter filter = null, IColumns columns = null, ISortOrder sort = null, CoreRange range = null)
            {
                return Provider.Query(typeof(TEntity), filter, columns, sort, range);
            }
        }
        
        /// <summary>
        /// Create an <see cref="IQueryProviderFactory"/> from an <see cref="IProvider"/> and a currentUserID.
        /// </summary>
        /// <param name="provider">The provider for the underlying data source.</param>
        /// <param name="userID">The current user ID for security.</param>
        public static IQueryProviderFactory GetQueryProviderFactory(this IProvider provider, string userID)
        {
            return new ProviderQueryProviderFactory(provider, userID);
        }

        /// <summary>
        /// Create an <see cref="IQueryProviderFactory"/> from an <see cref="IStore"/>
        /// </summary>
        /// <param name="store">The store for access to the underlying data source and current user ID.</param>
        public static IQueryProviderFactory GetQueryProviderFactory(this IStore store)
        {
            return new ProviderQueryProviderFactory(store.Provider, store.UserID);
        }
        
        /// <summary>
        /// Builds query providers for entity types known only at run time, all sharing the provider
        /// and user ID given here.
        /// </summary>
        private class ProviderQueryProviderFactory: IQueryProviderFactory
        {
            private IProvider Provider;
            private string UserID;
            
            public ProviderQueryProviderFactory(IProvider provider, string userID)
            {
                this.Provider = provider;
                this.UserID = userID;
            }

            public bool ExcludeCustomProperties => false;

            public IQueryProvider Create(Type T)
            {
                // MakeGenericType throws if T does not meet the Entity and new() constraints; the
                // object is built through the (provider, userID) constructor.
                return Activator.CreateInstance(typeof(ProviderQueryProvider<>).MakeGenericType(T), Provider, UserID) as IQueryProvider;
            }
        }
        
        #endregion
    }
}
