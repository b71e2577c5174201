using System;
using System.Linq;
using System.Text.Json.Serialization;


namespace ObmeLor.Core
{
    /// <summary>
    /// This is a descriptor for a sub-query.
    /// </summary>
    /// <typeparam name="T">The type on which this sub-query is to be performed.</typeparam>
    public class SubQuery<T> : ISubQuery
    {
        public SubQuery()
        {
            Filter = null;
            Column = null;
        }

        public SubQuery(Filter<T>? filter, Column<T>? column)
        {
            Filter = filter;
            Column = column;
        }

        /// <summary>
        /// A filter for the sub-query.  Can be null for no filter.
        /// </summary>
        public Filter<T>? Filter { get; set; }

        /// <summary>
        /// The column from the sub-query from which the results will be returned.  This must be a primary key column.
        /// </summary>
        public Column<T>? Column { get; set; }

        public Type GetQueryType()
        {
            return typeof(T);
        }

        public IFilter? GetFilter()
        {
            return Filter;
        }

        public IColumn? GetColumn()
        {
            return Column;
        }

        public override string ToString()
        {
            // A null filter leaves an empty WHERE text.
            return $"{typeof(T).Name}.{Column} WHERE {Filter?.ToString()}";
        }
    }

    public class SubQuerySerializationWrapper
    {
        /// <summary>
        /// Holds the type name together with the subquery's serialized text.
        /// </summary>
        public SubQuerySerializationWrapper(string type, string subquery)
        {
            Type = type;
            SerializedSubquery = subquery;
        }

        [JsonConstructor]
        private SubQuerySerializationWrapper()
        {
        }

        public string Type { get; set; }

        public string SerializedSubquery { get; set; }
    }
}
