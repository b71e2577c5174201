/*
 * Defines a named, typed column and a source that enumerates such columns.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Core;

public interface IBaseColumn
{
    string Name { get; }
    Type Type { get; }
}

public interface IBaseColumns
{
    IEnumerable<IBaseColumn> Columns();
}
