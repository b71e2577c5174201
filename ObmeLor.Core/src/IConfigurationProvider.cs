using System;
using System.Collections.Generic;

namespace ObmeLor.Core;

/// <summary>
/// Loads and stores configuration entities on behalf of the current user or the server.
/// </summary>
public interface IConfigurationProvider<T> 
    where T : Entity, ObmeLor.Core.IRemotable, IPersistent, new()
{
    /// <summary>
    /// Return the logged-in User ID that is performing the load/query/save/delete, or an emty string, if it's the
    /// server performing these requests.
    /// </summary>
    public string UserID { get; }
    T[] Load(Filter<T> filter);
    CoreTable Query(Filter<T> filter, Columns<T> columns, SortOrder<T> sort = null);

    void Save(T entity);
    void Save(IEnumerable<T> entities);
    /// <summary>
    /// The callback receives any exception raised by the delete.
    /// </summary>
    void Delete(T entity, Action<Exception> callback = null);

    
}
