/*
 * Exposes an in-memory entity grid's items and its set of loaded column names, which holds no
 * duplicates.
 */
using ObmeLor.Core;
using System.Collections.Generic;

namespace ObmeLor.DynamicGrid
{
    public interface IDynamicMemoryEntityGrid<T> where T : Entity, IRemotable, IPersistent, new()
    {
        IEnumerable<T> Items { get; }

        HashSet<string> LoadedColumns { get; }
    }
}
