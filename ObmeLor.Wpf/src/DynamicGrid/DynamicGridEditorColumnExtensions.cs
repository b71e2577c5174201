/*
 * Applies several property updates to a column's current row entity and reports them as one change
 * event; with no entity, nothing is updated or raised.
 */
using System.Collections.Generic;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public static class DynamicGridEditorColumnExtensions
{
    public static void UpdateData<T>(this IDynamicGridEditorColumn<T> column, Dictionary<string, object?> updates)
    {
        if (column.GetEntity?.Invoke() is { } entity)
        {
            Dictionary<string, object?> changes = new();

            foreach (var col in updates.Keys)
            {
                // Each update targets the single entity and adds its resulting changes to the
                // shared changes map.
                DynamicGridUtils.UpdateEditorValue([entity], col, updates[col], changes);
            }

            column.DoEntityChanged(column.Definition.ColumnName, changes);
        }
    }
}
