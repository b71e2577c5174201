/*
 * Declares the per-entity-type store that sits above an IProvider. It has properties for user,
 * platform, version, provider and logger, an Init method, and query, save and delete operations
 * that take an audit note. The generic IStore<T> adds overloads typed to its own entity, and
 * FindSubStore looks up a store for another entity type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace ObmeLor.Database;
/// <summary>
/// A Store owns all the database stuff.
/// 
/// Each Store has a single type property that must extend Entity.
/// </summary>
public interface IStore
{

    bool IsSubStore { get; set; }

    Guid UserGuid { get; set; }

    string UserID { get; set; }

    Platform Platform { get; set; }
    string Version { get; set; }

    IProvider? Provider { get; set; }

    Logger? Logger { get; set; }
    Type Type { get; }

    void Init();

    CoreTable Query(IFilter? filter = null, IColumns? columns = null, ISortOrder? sort = null,
        CoreRange? range = null);

    void Save(Entity entity, string auditnote);

    void Save(IEnumerable<Entity> entities, string auditnote);

    void Delete(Entity entity, string auditnote);

    void Delete(IEnumerable<Entity> entities, string auditnote);

    IStore<TEntity>? FindSubStore<TEntity>() where TEntity : Entity, new();
}

public interface IStore<T> : IStore
    where T : Entity, new()
{

    CoreTable Query(Filter<T>? filter = null, Columns<T>? columns = null,
        SortOrder<T>? sort = null, CoreRange? range = null);
    void Save(T entity, string auditnote);

    void Save(IEnumerable<T> entities, string auditnote);

    void Delete(T entity, string auditnote);

    void Delete(IEnumerable<T> entities, string auditnote);
}

/// <summary>
/// Callback signature for reporting a message tagged with its LogType.
/// </summary>
public delegate void LogEvent(LogType type, string message);
