/*
 * Turns an entity type into SQL text. Compile fetches the type's table definition from a shared
 * cache and collects the requested fields across the root table and its joins. It then works out
 * which tables the filter and sort also touch and hands both sets to a derived class's DoCompile.
 * The cache is static and is filled lazily under its own lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core
{
    public abstract class SQLCompiler<T> where T : Entity 
    {
        /// <summary>
        /// Keyed by entity type; because the class is generic, each closed SQLCompiler&lt;T&gt; has
        /// its own dictionary.
        /// </summary>
        protected static Dictionary<Type, SQLTableDefinition> _cache = new Dictionary<Type, SQLTableDefinition>();

        protected abstract string DoCompile(string prefix, SQLTableDefinition table, SQLTableDefinition[] activetables,
            SQLFieldDefinition[] visiblecolumns);

        protected static SQLTableDefinition GetDefinition(Type type)
        {
            // The lookup runs under the same lock as the write, so each definition is built once.
            SQLTableDefinition definition;
            lock (((ICollection)_cache).SyncRoot)
            {

                if (!_cache.TryGetValue(type, out definition))
                {
                    definition = new SQLTableDefinition(type, null);
                    // The counter starts at zero for each new definition and is passed by
                    // reference so Load can advance it while numbering tables; those numbers
                    // become the T aliases in compiled SQL.
                    int tablenum = 0;
                    definition.Load(type, ref tablenum);
                    _cache[type] = definition;
                }
            }

            return definition;
        }

        protected IEnumerable<SQLTableDefinition> GetTables(SQLTableDefinition table, string[] columns)
        {
            return GetFields(table, columns).Select(x => x.Parent).Distinct<SQLTableDefinition>();
        }

        /// <summary>
        /// Walks the table depth first. Its own fields whose full name is requested come first,
        /// then each join's matches in join order, so the result follows the definition's layout
        /// rather than the order of the column list.
        /// </summary>
        protected SQLFieldDefinition[] GetFields(SQLTableDefinition table, string[] columns)
        {
            List<SQLFieldDefinition> result = new List<SQLFieldDefinition>();
            foreach (var field in table.Fields.Where(x => CoreUtils.Contains(columns, x.FullName)))
                result.Add(field);
            foreach (var join in table.Joins)
            {
                SQLFieldDefinition[] joinfields =
                    GetFields(join, columns);
                result.AddRange(joinfields);
            }

            return result.ToArray();
        }

        protected IEnumerable<SQLFieldDefinition> GetFields(SQLTableDefinition table, SQLFieldDefinition[] columns)
        {
            List<SQLFieldDefinition> result = new List<SQLFieldDefinition>();
            foreach (var field in table.Fields.Where(x => CoreUtils.Contains(columns, x)))
                result.Add(field);
            foreach (var join in table.Joins)
            {
                var joinfields = GetFields(join, columns);
                result.AddRange(joinfields);
            }

            return result;
        }

        /// <summary>
        /// Compile an SQL Query for a specific table using a filter, column list and sort order
        /// </summary>
        /// <param name="filter">Query Filter</param>
        /// <param name="columns">Column List</param>
        /// <param name="sort">Sort Order</param>
        /// <returns>The SQL Query</returns>
        public string Compile(Filter<T> filter = null, Columns<T> columns = null, SortOrder<T> sort = null)
        {
            var definition = GetDefinition(typeof(T));

            // With no column list, every column of T is selected.
            List<string> cols = (columns ?? Columns.All<T>()).ColumnNames().ToList();

            // Visible fields are taken before filter and sort names are appended, so those names
            // can bring in tables without adding select columns.
            var visiblefields = GetFields(definition, cols.ToArray()).ToArray();

            if (filter != null) cols.AddRange(filter.ColumnNames());

            if (sort != null) cols.AddRange(sort.ColumnNames());

            // The parents of all touched fields, deduplicated, decide which joins DoCompile emits.
            var activetables = GetFields(definition, cols.ToArray()).Select(x => x.Parent)
                .Distinct().ToArray();

            return DoCompile("", definition, activetables, visiblefields);
        }
    }
}
