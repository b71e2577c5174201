/*
 * Collects CSV rows paired with the entities they came from, along with the class map that names
 * each column. AddSuccess posts the entity and stores the pair, and Records then yields only rows
 * whose entity reports Posted status. The untyped interface views (Type, ClassMap, and Records as
 * object) let the engine write the rows without knowing the row type at compile time.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using CsvHelper.Configuration.Attributes;
using ObmeLor.Core;


namespace ObmeLor.Poster.CSV
{
    public interface ICSVExport<TPostable> : IPostResult<TPostable>
        where TPostable: IPostable
    {
        Type Type { get; }
        ICSVClassMap ClassMap { get; }
        IEnumerable<object> Records { get; }
    }
    public interface ICSVExport<TExport, TPostable> : ICSVExport<TPostable>
        where TExport: class
        where TPostable : IPostable
    {
        new CSVClassMap<TExport> ClassMap { get; }
        new IEnumerable<TExport> Records { get; }

        new Type Type => typeof(TExport);

        Type ICSVExport<TPostable>.Type => Type;
        ICSVClassMap ICSVExport<TPostable>.ClassMap => ClassMap;
        IEnumerable<object> ICSVExport<TPostable>.Records => Records;
    }

    public class CSVExport<TExport, TPostable> : ICSVExport<TExport, TPostable>
        where TExport: class
        where TPostable: IPostable
    {
        public CSVClassMap<TExport> ClassMap { get; } = new();

        /// <summary>
        /// The filter runs on every enumeration, so a row is dropped if its entity's status is no
        /// longer Posted when the rows are written.
        /// </summary>
        public IEnumerable<TExport> Records => items.Where(x => x.Item2.PostedStatus == PostedStatus.Posted).Select(x => x.Item1);

        private List<(TExport, TPostable)> items = new();

        /// <summary>
        /// Unlike Records, this yields every added entity whatever its status.
        /// </summary>
        public IEnumerable<TPostable> PostedEntities => items.Select(x => x.Item2);

        private Dictionary<Type, List<IPostableFragment<TPostable>>> fragments = new();
        public IEnumerable<KeyValuePair<Type, IEnumerable<IPostableFragment<TPostable>>>> Fragments => fragments.Select(x => new KeyValuePair<Type, IEnumerable<IPostableFragment<TPostable>>>(x.Key, x.Value));

        public void DefineMapping(List<Tuple<string, Expression<Func<TExport, object>>>> mappings)
        {
            foreach (var (name, expr) in mappings)
            {
                ClassMap.Map(name, expr);
            }
        }

        public void Map(string name, Expression<Func<TExport, object>> expr)
        {
            ClassMap.Map(name, expr);
        }


        public void AddSuccess(TExport export, TPostable postable)
        {
            // Post runs before the pair is stored, so if Post throws, the item is not added.
            postable.Post();
            items.Add((export, postable));
        }
    }
}
