/*
 * Accepts V6Usage operations without storing anything. Queries return an empty table with the
 * requested columns, saves only record user tracking for a write, and deletes do nothing.
 */
using ObmeLor.Core;
using ObmeLor.Database;
using System;
using System.Collections.Generic;

namespace PRSStores;

using Selnoto.Classes;

/// <summary>
/// This store is to adapt the old FleetManagement V6 to the new V8 database so it will work.
/// </summary>
public class V6UsageStore : Store<V6Usage>
{
    protected override CoreTable OnQuery(Filter<V6Usage>? filter, Columns<V6Usage>? columns, SortOrder<V6Usage>? sort, CoreRange? range)
    {
        var data = new CoreTable();
        // Column types and names are copied, so callers reading by column see the expected schema
        // with no rows.
        foreach (var column in columns)
        {
            data.Columns.Add(new CoreColumn(column.Type, column.Property));
        }
        return data;
    }

    protected override void OnSave(V6Usage[] entities, ref string? auditnote)
    {
        UpdateUserTracking(typeof(V6Usage), UserTrackingAction.Write);
    }

    protected override void OnSave(V6Usage entity, ref string? auditnote)
    {
        UpdateUserTracking(typeof(V6Usage), UserTrackingAction.Write);
    }

    protected override void OnDelete(IEnumerable<V6Usage> entities)
    {
    }

    protected override void OnDelete(V6Usage entity)
    {
    }
}
