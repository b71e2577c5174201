/*
 * Wraps a CsvHelper class map so columns can be added by name from member expressions, and exposes
 * the map both typed and untyped so code that lacks the row type can still register it.
 */
using CsvHelper.Configuration;
using System;
using System.Linq.Expressions;
using CsvHelper.Configuration.Attributes;

namespace ObmeLor.Poster.CSV
{
    public interface ICSVClassMap
    {
        ClassMap ClassMap { get; }
    }
    public interface ICSVClassMap<T> : ICSVClassMap
    {
        new ClassMap<T> ClassMap { get; }
        void Map(string name, Expression<Func<T, object>> expr);
        ClassMap ICSVClassMap.ClassMap => ClassMap;
    }

    public class CSVClassMap<T> : ClassMap<T>, ICSVClassMap<T>
    {
        public ClassMap<T> ClassMap => this;

        public void Map(string name, Expression<Func<T, object>> expr)
        {
            // Each call adds one column whose header is the given name.
            Map(expr, true).Name(name);
        }
    }
}
