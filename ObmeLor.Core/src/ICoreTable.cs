/*
 * Defines a table of columns and rows. A row reads and writes values by column name or by typed
 * expression, and converts to a dictionary or an object. The table copies itself to another
 * CoreTable or DataTable and extracts column values. It also filters rows, loads columns, rows or
 * dictionaries, and converts to a DataTable, dictionaries or object sequences.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using System.Runtime.CompilerServices;

namespace ObmeLor.Core;

public interface ICoreRow
{
    object this[string columnName] { get; set; }
    int Index { get; }
    CoreTable Table { get; }
    List<object> Values { get; }

    /// <summary>
    /// usedefault defaults to true in both Get overloads.
    /// </summary>
    T Get<T>(string columnname, bool usedefault = true);

    TType Get<TSource, TType>(Expression<Func<TSource, TType>> expression, bool usedefault = true);

    void Set<T>(string columnname, T value);
    void Set<TSource, TType>(Expression<Func<TSource, TType>> expression, TType value);

    Dictionary<string, object> ToDictionary(string[] exclude);
    BaseObject ToObject(Type t);
    T ToObject<T>() where T : BaseObject, new();
}

public interface ICoreTable
{
    List<CoreColumn> Columns { get; }
    List<CoreRow> Rows { get; }
    /// <summary>
    /// Setters maps each column name to a list of actions that take two objects.
    /// </summary>
    Dictionary<string, IList<Action<object, object>>> Setters { get; }
    string TableName { get; }

    void CopyTo(CoreTable table);
    void CopyTo(DataTable table);
    /// <summary>
    /// Both ExtractValues overloads default distinct to true.
    /// </summary>
    TValue[] ExtractValues<TSource, TValue>(Expression<Func<TSource, TValue>> column, bool distinct = true);
    TValue[] ExtractValues<TValue>(string column, bool distinct = true);
    void Filter(Func<CoreRow, bool> predicate);
    void LoadColumns(Type T);
    void LoadDictionary<T, TKey, TValue>(Dictionary<TKey, TValue> dictionary, Expression<Func<T, TKey>> key, Expression<Func<T, TValue>> value);
    void FillRow(CoreRow row, CoreRow from);
    /// <summary>
    /// FillRow has two overloads: one takes another row as its source, the other takes any object.
    /// </summary>
    void FillRow(CoreRow row, object obj);
    void LoadRows(IEnumerable<CoreRow> rows);
    void LoadRows(IEnumerable<object> objects);
    CoreRow NewRow(bool populate = false);
    DataTable ToDataTable(string name = "", IColumns additionalColumns = null);
    IDictionary ToDictionary(string keycol, string displaycol, string sortcol = "");
    IEnumerable<T> ToObjects<T>() where T : BaseObject, new();
    /// <summary>
    /// The sort expression is optional and defaults to null.
    /// </summary>
    Dictionary<TKey, TValue> ToDictionary<T, TKey, TValue>(
        Expression<Func<T, TKey>> key, Expression<Func<T, TValue>> value, Expression<Func<T, object>> sort = null);
    /// <summary>
    /// This overload takes several value expressions per row but returns a single string for each
    /// key.
    /// </summary>
    Dictionary<TKey, string> ToDictionary<T, TKey>(
        Expression<Func<T, TKey>> key, Expression<Func<T, object>>[] values, Expression<Func<T, object>> sort = null);
}
