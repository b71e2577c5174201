/*
 * Defines the data-access contract for one database. It offers generic, Type-based and name-based
 * overloads for checking, reading and dropping tables, and typed queries built from Filter,
 * Columns, SortOrder and CoreRange. It also covers raw SQL queries and updates, and saving,
 * deleting, purging and recovering entities. Each provider carries its own Logger, which the
 * factory supplies when it creates one.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace ObmeLor.Database;

public interface IProvider
{
    Logger Logger { get; set; }

    /// <summary>
    /// Returns each row as an object array rather than as a filled CoreTable.
    /// </summary>
    IEnumerable<object[]> List<T>(Filter<T>? filter = null, Columns<T>? columns = null,
        SortOrder<T>? sort = null, CoreRange? range = null) where T : Entity, new();
    bool TableExists<T>();

    bool TableExists(Type t);

    bool TableExists(string name);

    CoreTable GetTable<T>();

    CoreTable GetTable(Type t);

    CoreTable GetTable(string name);

    void DropTable<T>();

    void DropTable(Type t);

    void DropTable(string name);

    IEnumerable<object[]> List(string sql);

    CoreTable Query(string sql);

    int Update(string sql);

    /// <summary>
    /// Produces SQL text from the same typed query parts that Query&lt;T&gt; accepts, plus a
    /// distinct flag.
    /// </summary>
    string CreateSQL<T>(Filter<T>? filter, Columns<T>? columns, SortOrder<T>? sort = null,
        CoreRange? range = null, bool distinct = false);

    CoreTable Query<T>(Filter<T>? filter = null, Columns<T>? columns = null,
        SortOrder<T>? sort = null, CoreRange? range = null, bool log = false, bool distinct = false)
        where T : Entity, new();

    CoreTable Query(Type type, IFilter? filter = null, IColumns? columns = null,
        ISortOrder? sort = null, CoreRange? range = null, bool log = false, bool distinct = false);

    CoreTable QueryDeleted<T>(Deletion deletion, Filter<T>? filter = null, Columns<T>? columns = null,
        SortOrder<T>? sort = null, CoreRange? range = null, bool deleted = false) where T : Entity, new();

    T[] Load<T>(Filter<T>? filter = null, SortOrder<T>? sort = null,
        CoreRange? range = null) where T : Entity, new();

    void Save<T>(T entity) where T : Entity;

    void Save<T>(IEnumerable<T> entities) where T : Entity;

    void Save(Type type, Entity entity);

    void Save(Type type, IEnumerable<Entity> entities);

    /// <summary>
    /// Delete takes the acting user's ID, while Purge takes none.
    /// </summary>
    void Delete<T>(T entity, string userID) where T : Entity, new();

    void Delete<T>(IEnumerable<T> entities, string userID) where T : Entity, new();

    void Purge<T>(T entity) where T : Entity;

    void Purge<T>(IEnumerable<T> entities) where T : Entity;

    void Purge(Deletion deletion);

    void Recover(Deletion deletion);

    List<Type> GetDeletionTypes(Deletion deletion);
}
