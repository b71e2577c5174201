/*
 * A serialisable, countable set of columns that can be checked by name and extended from names,
 * column objects, properties or typed expressions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface IColumns : ISerializeBinary, IBaseColumns
{
    int Count { get; }

    IEnumerable<string> ColumnNames();

    bool Contains(string column);
    /// <summary>
    /// Every Add overload returns IColumns, so calls can be chained.
    /// </summary>
    IColumns Add(string column);
    IColumns Add(IColumn column);
    IColumns Add<T>(Expression<Func<T, object>> column);
    IColumns Add(IProperty property);

    IColumns Add(IEnumerable<string> columns);
    IColumns Add(params string[] columns);

    IEnumerator<IColumn> GetEnumerator();
}
