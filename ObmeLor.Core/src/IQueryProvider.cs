/*
 * Declares reads and writes over stored entities, with query results returned as a CoreTable. The
 * untyped IQueryProvider takes filter, columns and sort as interfaces, so callers without a static
 * entity type can still query. IQueryProvider<T> adds typed overloads plus save and delete, each
 * taking an audit note and offered in blocking or callback form.
 */
using System;
using System.Collections.Generic;


namespace ObmeLor.Core
{
    public interface IQueryProvider {
        bool ExcludeCustomProperties { get; set; }
        CoreTable Query(IFilter filter = null, IColumns columns = null, ISortOrder sort = null, CoreRange range = null);
    }
    
    public interface IQueryProvider<T> : IQueryProvider
    {
        CoreTable Query(Filter<T> filter = null, Columns<T> columns = null, SortOrder<T> sort = null, CoreRange range = null);
        
        /// <summary>
        /// Callback form with no defaults; the action is given the resulting table and an
        /// Exception.
        /// </summary>
        void Query(Filter<T> filter, Columns<T> columns, SortOrder<T> sort, CoreRange range, Action<CoreTable, Exception> action);
        
        void Save(T entity, string auditNote);
        
        void Save(IEnumerable<T> entities, string auditNote);

        void Save(T entity, string auditnote, Action<T, Exception> callback);

        void Save(IEnumerable<T> entities, string auditnote, Action<IEnumerable<T>, Exception> callback);

        void Delete(T entity, string auditNote);

        void Delete(IEnumerable<T> entities, string auditNote);

        void Delete(T entity, string auditnote, Action<T, Exception> callback);

        void Delete(IEnumerable<T> entities, string auditnote, Action<IList<T>, Exception> callback);
    }
}
