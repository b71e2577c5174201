/*
 * Base for classes that build a fixed list of lookup choices. A subclass declares extra columns
 * with AddColumn and adds entries with AddValue in DoGenerateLookups. AsTable runs the before
 * handler, the subclass code and the after handler, then copies each entry into a table with the
 * key column, a Display column and the extra columns. Entries stay in the list between calls
 * unless the subclass clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core
{
    public class LookupEntry
    {
        public LookupEntry(object key, string display, params object[] values)
        {
            Key = key;
            Display = display;
            Values = new List<object>(values);
        }

        public object Key { get; }
        public string Display { get; set; }
        public List<object> Values { get; }
    }

    public abstract class LookupGenerator<T> : ILookupGenerator
    {
        public event GenerateLookupsHandler? OnBeforeGenerateLookups;
        public event GenerateLookupsHandler? OnAfterGenerateLookups;

        public LookupGenerator(T[]? items)
        {
            Items = items;
        }

        public T[]? Items { get; set; }

        /// <summary>
        /// Extra column names and types, in the order AddValue expects their values.
        /// </summary>
        private readonly List<Tuple<string, Type>> columns = new();

        private readonly List<LookupEntry> entries = new();

        public CoreTable AsTable(string colname)
        {

            var results = new CoreTable();

            // The key column takes the caller's name so the table lines up with the edited
            // property.
            results.Columns.Add(new CoreColumn { ColumnName = colname, DataType = typeof(object) });
            results.Columns.Add(new CoreColumn { ColumnName = "Display", DataType = typeof(string) });

            // The table's columns are fixed here, before entries are generated, so extra columns
            // must be declared before AsTable runs.
            foreach (var col in columns)
            {
                results.Columns.Add(new CoreColumn { ColumnName = col.Item1, DataType = col.Item2 });
            }

            // Without a Clear inside DoGenerateLookups, a second AsTable call appends to the
            // entries from the first.
            GenerateLookups();

            foreach (var entry in entries)
            {
                var row = results.NewRow(false);
                row[colname] = entry.Key;
                row["Display"] = entry.Display;
                for (var i = 0; i < columns.Count; i += 1)
                {
                    // Values are matched to columns by position, so value i fills extra column i.
                    row[columns[i].Item1] = entry.Values[i];
                }

                results.Rows.Add(row);
            }

            return results;
        }

        private void GenerateLookups()
        {
            OnBeforeGenerateLookups?.Invoke(this, entries);
            DoGenerateLookups();
            OnAfterGenerateLookups?.Invoke(this, entries);
        }

        protected virtual void DoGenerateLookups()
        {
        }

        protected void Clear()
        {
            entries.Clear();
        }

        protected LookupEntry AddValue(object key, string display, params object[] values)
        {
            // With two declared columns, AddValue(key, "Text", a) throws because only one value is
            // given.
            if (values.Length != columns.Count)
            {
                throw new Exception("Incorrect # of values in " + GetType().Name);
            }

            var entry = new LookupEntry(key, display, values);

            entries.Add(entry);

            return entry;
        }

        protected void AddColumn(string name, Type type)
        {
            // A repeated name is ignored, and the first type given is kept.
            if (columns.Any(x => string.Equals(x.Item1, name)))
            {
                return;
            }

            columns.Add(new Tuple<string, Type>(name, type));
        }
    }
}
