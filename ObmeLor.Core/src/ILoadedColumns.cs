using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core;

/// <summary>
/// ILoadedColumns defines a list of columns that have been loaded in a given Query. Used in
/// <see cref="SecurityResult"/>, it stores a list of columns that have been loaded from the
/// database. Subsequent layers can "undo" column loading, if possible, so where the columns
/// weren't loaded initially, they aren't loaded in subsequent queries, reducing data travel.
/// </summary>
public interface ILoadedColumns : IEnumerable<string>
{
    /// <summary>
    /// Returns whether the column name was added.
    /// </summary>
    bool Add(string key);
    /// <summary>
    /// Returns whether the column name is in the list.
    /// </summary>
    bool Contains(string key);
}
