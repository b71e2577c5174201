/*
 * Holds a typed query: the filter, columns, sort order and optional range, exposed through untyped
 * interfaces, with the table name resolved once from T and an optional alias.
 */
using System;
using ObmeLor.Clients;

namespace ObmeLor.Core
{
    public class DataModelQueryDef<T> : IDataModelQueryDef, IQueryDef
    {
        public DataModelQueryDef(Filter<T> filter, Columns<T> columns, SortOrder<T> sortorder, CoreRange? range = null, string? alias = null)
        {
            Type = typeof(T);
            Filter = filter;
            Columns = columns;
            SortOrder = sortorder;

            TableName = DataModel.TableName(Type, alias);

            Range = range;
        }

        public Type Type { get; }

        public IFilter Filter { get; }

        public IColumns Columns { get; }

        public ISortOrder SortOrder { get; }

        /// <summary>
        /// Only Range can still be changed after construction.
        /// </summary>
        public CoreRange? Range { get; set;  }

        public string TableName { get; }
    }
}
