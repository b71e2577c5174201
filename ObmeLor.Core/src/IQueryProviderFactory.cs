/*
 * Creates a query provider for a given entity type and offers typed shortcuts for querying, saving
 * and deleting. Each extension method gets a fresh provider through Create<T> and forwards its
 * arguments unchanged, so no provider is kept between calls.
 */
namespace ObmeLor.Core
{
    public interface IQueryProviderFactory
    {
        bool ExcludeCustomProperties { get; }
        IQueryProvider Create(System.Type T);
        public IQueryProvider<T> Create<T>() where T: BaseObject, new()
        {
            // The untyped Create result is cast with "as". If it is not an IQueryProvider<T>,
            // result is null and the next line throws NullReferenceException.
            var result = Create(typeof(T)) as IQueryProvider<T>;
            // Every provider made through this method takes the factory's current
            // ExcludeCustomProperties setting.
            result.ExcludeCustomProperties = ExcludeCustomProperties;
            return result;
        }
    }
    
    public static class QueryProviderFactoryExtensions {
        /// <summary>
        /// All query arguments default to null. The overload below hands the table or an exception
        /// to the action instead of returning a table.
        /// </summary>
        public static CoreTable Query<T>(this IQueryProviderFactory factory, Filter<T> filter = null, Columns<T> columns = null, SortOrder<T> sort = null, CoreRange range = null) where T : BaseObject, new() 
            => factory.Create<T>().Query(filter, columns, sort, range);
        public static void Query<T>(this IQueryProviderFactory factory, Filter<T> filter, Columns<T> columns, SortOrder<T> sort, CoreRange range, System.Action<CoreTable,System.Exception> action) where T: BaseObject, new()
            => factory.Create<T>().Query(filter, columns, sort, range, action);
        
        public static void Save<T>(this IQueryProviderFactory factory, T entity, string auditNote) where T : BaseObject, new()
            => factory.Create<T>().Save(entity, auditNote);
        public static void Save<T>(this IQueryProviderFactory factory, System.Collections.Generic.IEnumerable<T> entities, string auditNote) where T : BaseObject, new()
            => factory.Create<T>().Save(entities, auditNote);
        
        public static void Delete<T>(this IQueryProviderFactory factory, T entity, string auditNote) where T : BaseObject, new()
            => factory.Create<T>().Delete(entity, auditNote);
        public static void Delete<T>(this IQueryProviderFactory factory, System.Collections.Generic.IEnumerable<T> entities, string auditNote) where T : BaseObject, new()
            => factory.Create<T>().Delete(entities, auditNote);


    }
}
