using System;
using System.Collections.Generic;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace ObmeLor.Database;

/// <summary>
/// DbConfigurationProviders synchronise data to the server by calling the DbFactory.
/// </summary>
public class DbConfigurationProvider<T> : IConfigurationProvider<T>
    where T : Entity, IRemotable, IPersistent, new()
{
    /// <summary>
    /// User ID. Used to specify the user when deleting the entity
    /// </summary>
    public string UserID { get; init; }

    public DbConfigurationProvider(string userID)
    {
        UserID = userID;
    }
    /// <summary>
    /// Runs synchronously; the callback is never invoked, so exceptions reach the caller.
    /// </summary>
    public void Delete(T entity, Action<Exception>? callback = null)
    {
        DbFactory.NewProvider(Logger.Main).Delete(entity, UserID);
    }

    public T[] Load(Filter<T>? filter)
    {
        // Each call opens a new provider on the main logger; no provider is kept between calls.
        return DbFactory.NewProvider(Logger.Main).Load(filter);   
    }

    public CoreTable Query(Filter<T>? filter, Columns<T> columns, SortOrder<T>? sort = null)
    {
        return DbFactory.NewProvider(Logger.Main).Query(filter, columns, sort);
    }

    public void Save(T entity)
    {
        DbFactory.NewProvider(Logger.Main).Save(entity);
    }

    public void Save(IEnumerable<T> entities)
    {
        DbFactory.NewProvider(Logger.Main).Save(entities);
    }
}
