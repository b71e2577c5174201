using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Core;

internal static class EventArgsCache
{
    /// <summary>
    /// Shared instances avoid allocating new event args for every notification. "Item[]" is the
    /// name bindings use for an indexer change.
    /// </summary>
    internal static readonly PropertyChangedEventArgs CountPropertyChanged = new("Count");
    internal static readonly PropertyChangedEventArgs IndexerPropertyChanged = new("Item[]");
    internal static readonly NotifyCollectionChangedEventArgs ResetCollectionChanged = new(NotifyCollectionChangedAction.Reset);
}

/// <summary>
///     A column of data from a Database.
/// </summary>
[Serializable]
public class CoreColumn
{
    public CoreColumn()
    {
        DataType = typeof(object);
    }
    
    public CoreColumn(string columnName) : this(typeof(object), columnName)
    {
    }

    public CoreColumn(Type dataType, string columnName)
    {
        DataType = dataType;
        ColumnName = columnName;
    }

    public Type DataType { get; set; }

    public string ColumnName { get; set; }

    public override string ToString()
    {
        // Only the text after the last dot of the entity name is shown.
        return
            $"{ColumnName} ({CoreUtils.EntityName(DataType).Split('.').Last()})";
    }
}

public class CoreFieldMapPair<T1, T2>
{
    public Expression<Func<T1, object>> From { get; private set; }
    public Expression<Func<T2, object>> To { get; private set; }
    public CoreFieldMapPair(Expression<Func<T1, object>> from, Expression<Func<T2, object>> to)
    {
        From = from;
        To = to;
    }
}

public class CoreFieldMap<T1, T2>
{
    
    private List<CoreFieldMapPair<T1, T2>> _fields = new List<CoreFieldMapPair<T1, T2>>();
    
    /// <summary>
    /// Returns a copy, so callers cannot change the map through it.
    /// </summary>
    public CoreFieldMapPair<T1, T2>[] Fields => _fields.ToArray();

    public CoreFieldMap<T1, T2> Add(Expression<Func<T1, object>> from, Expression<Func<T2, object>> to)
    {
        _fields.Add(new CoreFieldMapPair<T1, T2>(from, to));
        // Returns this so calls can be chained.
        return this;
    }
}


/// <summary>
///     A row of data from a Database.
/// </summary>
[Serializable]
public class CoreRow : ICoreRow, IEnumerable<KeyValuePair<string, object>>
{
    [NonSerialized] private static Dictionary<int, string> _accessedcolumns = new();

    [NonSerialized] private Dictionary<string, int> _columnindexes = new();

    protected internal CoreRow(CoreTable owner)
    {
        Table = owner;
        Values = new List<object>(owner.Columns.Count);
    }

    [DoNotSerialize]
    [field: NonSerialized]
    public CoreTable Table { get; }

    public List<object> Values { get; private set; }

    [DoNotSerialize]
    public int Index
    {
        // Linear search of the table's rows on every access.
        get { return Table.Rows.IndexOf(this); }
    }

    /// <summary>
    /// A new empty array is returned on each call.
    /// </summary>
    public static CoreRow[] None => new CoreRow[0];

    /// <summary>
    ///     Returns the CoreRow as a generic dictionary.  Useful for JSON.
    /// </summary>
    /// <param name="exclude">list of columns to exclude</param>
    /// <returns></returns>
    public Dictionary<string, object> ToDictionary(params string[] exclude)
    {
        var result = new Dictionary<string, object>();
        // Excluded names must match column names exactly.
        var work = exclude != null ? Table.Columns.Where(x => !exclude.Contains(x.ColumnName)) : Table.Columns;
        foreach (var col in work) result[col.ColumnName] = this[col.ColumnName];

        return result;
    }

    /// <summary>
    ///     Get the value for a column
    /// </summary>
    [DoNotSerialize]
    public object this[string columnName]
    {
        get => this.Get<object>(columnName);
        set => this.Set(columnName, value);
    }

    /// <summary>
    ///     Transfers the data of a row onto a BaseObject instance.
    /// </summary>
    /// <param name="t"></param>
    /// <param name="obj"></param>
    /// <param name="overrideExisting"></param>
    public void FillObject(Type t, BaseObject obj, bool overrideExisting = false)
    {

        // Observing is off while filling, so loaded values are not tracked as user changes.
        obj.SetObserving(false);

        // This property behaves a little differently
        // The Property setters for a type T will be in elements[""]
        // Whereas if we're using a prefix
        // then the Property setters will be in elements["Prefix"]
        // Because we don't know this ahead of time, we need to build
        // the setters if they don't exist.

        if (!Table.Setters.TryGetValue("", out var setters))
        {
            setters = new List<Action<object, object>>();
            Table.Setters[""] = setters;
        }

        // The setter list is cached on the table and shared by every row, so it is built only on
        // the first call and then reused by position. Entry i belongs to column i, and the type
        // given on that first call decides every later setter.
        var needsetters = !setters.Any();

        for (var i = 0; i < Table.Columns.Count; i++)
        {
            var column = Table.Columns[i].ColumnName;
            // Values may be shorter than Columns. Missing trailing values read as the column
            // type's default.
            var value = i < Values.Count ? Values[i] : CoreUtils.GetDefault(Table.Columns[i].DataType);

            try
            {
                if (needsetters)
                {
                    var property = DatabaseSchema.Property(t, column);
                    setters.Add(property?.Setter());
                }

                // Conditionally override existing columns.
                if (obj.LoadedColumns.Add(column) || overrideExisting)
                {
                    // A null setter means the column maps to no property. That case, and null or
                    // DBNull values, go through SetPropertyValue by column name instead.
                    var setter = setters[i];
                    if (setter != null && value != null && value is not DBNull)
                    {
                        setter(obj, value);
                    }
                    else
                    {
                        CoreUtils.SetPropertyValue(obj, column, value);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing column is logged and skipped, so one bad value does not stop the rest
                // of the fill.
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        obj.SetObserving(true);
    }

    public void FillObject<T>(T obj, bool overrideExisting = false) where T : BaseObject
    {
        FillObject(typeof(T), obj, overrideExisting);
    }

    public BaseObject ToObject(Type t)
    {
        var obj = Activator.CreateInstance(t) as BaseObject;
        // overrideExisting is true, so every column is written to the new instance.
        FillObject(t, obj, true);
        return obj;
    }

    public T ToObject<T>() where T : BaseObject, new()
    {
        return ToObject(typeof(T)) as T;
    }

    /// <summary>
    ///     Get the value in column N.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="col"></param>
    /// <returns></returns>
    public T Get<T>(int col, bool usedefault = true)
    {
        // With usedefault, an out-of-range column yields default(T) instead of throwing.
        if (col < 0 || col >= Values.Count)
        {
            if (usedefault)
                return CoreUtils.GetDefault<T>();
            throw new Exception($"Column [{col}] does not exist!");
        }

        // A stored null yields default(T) rather than attempting a conversion.
        if (Values[col] == null)
            return CoreUtils.GetDefault<T>();
        return (T) CoreUtils.ChangeType(Values[col], typeof(T));
    }

    /// <summary>
    ///     Get the value in a namedn column.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="columnname"></param>
    /// <returns></returns>
    public T Get<T>(string columnname, bool usedefault = true)
    {
        var col = GetColumn(columnname);

        if (col < 0 || col >= Values.Count)
        {
            if (usedefault)
                return CoreUtils.GetDefault<T>();
            throw new Exception($"Column [{columnname}] does not exist!");
        }

        if (Values[col] == null)
            return CoreUtils.GetDefault<T>();
        return (T) CoreUtils.ChangeType(Values[col], typeof(T));
    }

    /// <summary>
    ///     Get the value of a column.
    /// </summary>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TType"></typeparam>
    /// <param name="expression"></param>
    /// <returns></returns>
    public TType Get<TSource, TType>(Expression<Func<TSource, TType>> expression, bool usedefault = true)
    {
        var column = GetColName(expression);

        return Get<TType>(column, usedefault);
    }

    /// <summary>
    ///     Set the value of a column.
    /// </summary>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TType"></typeparam>
    /// <param name="expression"></param>
    /// <param name="value"></param>
    public void Set<TSource, TType>(Expression<Func<TSource, TType>> expression, TType value)
    {
        var column = GetColName(expression);

        Set(column, value);
    }

    public void Update<TSource, TType>(Expression<Func<TSource, TType>> expression, Func<TType, TType> update)
    {
        var column = GetColName(expression);
        // update receives default(TType) when the column is missing or null.
        var value = Get<TType>(column);

        Set(column, update(value));
    }

    /// <summary>
    ///     Set the value of a column
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="col"></param>
    /// <param name="value"></param>
    public void Set<T>(int col, T value)
    {
        // Pads with column defaults up to col. With 2 values and col 5, defaults for columns 2, 3
        // and 4 are added, then the value lands at 5.
        if (Values.Count <= col)
        {
            while (Values.Count < col)
                Values.Add(CoreUtils.GetDefault(Table.Columns[Values.Count].DataType));
            Values.Add(value);
        }
        else
        {
            Values[col] = value;
        }
    }

    /// <summary>
    ///     Set the value of a column
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="columnname"></param>
    /// <param name="value"></param>
    public void Set<T>(string columnname, T value)
    {
        var col = GetColumn(columnname);

        if (col < 0)
            throw new Exception($"Column not found: {columnname}");

        // Same padding as the positional Set. col is known to be non-negative here.
        if (Values.Count <= col)
        {
            while (Values.Count < col)
                Values.Add(CoreUtils.GetDefault(Table.Columns[Values.Count].DataType));
            Values.Add(value);
        }
        else
        {
            Values[col] = value;
        }
    }

    public void LoadValues(IEnumerable<object> values)
    {
        Values = values.ToList();
    }

    private string GetColName<TSource, TType>(Expression<Func<TSource, TType>> expression)
    {
        return CoreUtils.GetFullPropertyName(expression);
    }

    private int GetColumn(string columnname)
    {
        // The index is cached per row on first lookup, whatever GetColumnIndex returned, so later
        // lookups assume the table's columns are unchanged.
        if (_columnindexes.TryGetValue(columnname, out var col))
            return col;

        col = Table.GetColumnIndex(columnname);
        _columnindexes[columnname] = col;
        return col;
    }

    /// <summary>
    ///     Converts a (flattened) row into an instance of a BaseObject.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public T ToObject<TSource, TLink, T>(Expression<Func<TSource, TLink>> property)
        where TLink : IEntityLink<T>
        where T : BaseObject, new()
    {
        var target = new T();
        target.SetObserving(false);

        var prefix = CoreUtils.GetFullPropertyName(property);

        // This property behaves a little differently
        // The Property setters for a type T will be in elements[""]
        // Whereas if we're using a prefix
        // then the Property setters will be in elements["Prefix"]
        // Because we don't know this ahead of time, we need to build
        // the setters if they don't exist.

        if (!Table.Setters.TryGetValue(prefix, out var setters))
        {
            setters = new List<Action<object, object>>();
            Table.Setters[prefix] = setters;
        }

        var needsetters = !setters.Any();

        // With prefix "Customer", column "Customer.Name" is kept and maps to property "Name".
        // "CustomerCode" is excluded because the dot is required.
        var columns = Table.Columns
            .Where(x => x.ColumnName.StartsWith(prefix + "."))
            .ToArray();

        for (var i = 0; i < columns.Length; i++)
        {
            var column = columns[i].ColumnName;
            var tocolumn = column.Substring((prefix + ".").Length);
            var value = this[column];
            try
            {
                if (needsetters)
                {
                    var property2 = DatabaseSchema.Property(typeof(T), tocolumn);
                    setters.Add(property2?.Setter());
                }

                var setter = setters[i];
                if (setter != null && value != null)
                {
                    setter(target, value);
                }
                else
                {
                    CoreUtils.SetPropertyValue(target, tocolumn, value);
                }
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        // Changes are committed before observing resumes, so the new object starts with no pending
        // changes.
        target.CommitChanges();
        target.SetObserving(true);

        return target;
    }

    public IEnumerable<KeyValuePair<string, object>> Entries
    {
        get
        {
            var columns = Table.Columns;
            for (int i = 0; i < columns.Count; ++i)
            {
                var col     = columns[i];
                var colname = col.ColumnName;
                // Columns beyond the stored values are reported with their type's default.
                var value   = i < Values.Count ? Values[i] : CoreUtils.GetDefault(col.DataType);

                yield return new KeyValuePair<string, object>(colname, value);
            }
        }
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
    {
        return Entries.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return Entries.GetEnumerator();
    }
}

public static class CoreRowExtensions
{
    public static IEnumerable<T> ToObjects<T>(this IEnumerable<CoreRow> rows) where T : BaseObject, new()
    {
        // Deferred: rows are converted each time the result is enumerated.
        return rows.Select(x => x.ToObject<T>());
    }

    public static List<T> ToList<T>(this IList<CoreRow> rows) where T : BaseObject, new()
    {
        var result = new List<T>(rows.Count);
        for (var i = 0; i < rows.Count; i++)
            result.Add(rows[i].ToObject<T>());
        return result;
    }

    public static T[] ToArray<T>(this IList<CoreRow> rows) where T : BaseObject, new()
    {
        var result = new T[rows.Count];
        for (var i = 0; i < rows.Count; i++)
            result[i] = rows[i].ToObject<T>();
        return result;
    }
}
