/*
 * Event data for a dynamic grid column whose editor changed its row entity: the column's name plus
 * a map of changed property names to new values.
 */
using System;
using System.Collections.Generic;
namespace ObmeLor.DynamicGrid
{
    public class DynamicColumnEntityChangedEventArgs : EventArgs
    {
        public string ColumnName { get; private set; }
        public Dictionary<string, object?> Changes { get; private set; }

        public DynamicColumnEntityChangedEventArgs(string columnname, Dictionary<string, object?> changes)
        {
            ColumnName = columnname;
            Changes = changes;
        }
    }
}
