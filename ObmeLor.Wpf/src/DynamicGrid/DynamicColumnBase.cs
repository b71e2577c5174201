/*
 * Gives grid columns an EntityChanged event, which DoEntityChanged raises with the column name and
 * its changed values, plus a Tag for attached data that is left out of serialization.
 */
using System.Collections.Generic;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public abstract class DynamicColumnBase : BaseObject, IDynamicColumnBase
    {
        public event DynamicColumnEntityChangedEvent EntityChanged;

        public void DoEntityChanged(string columnname, Dictionary<string, object> changes)
        {
            EntityChanged?.Invoke(this, new DynamicColumnEntityChangedEventArgs(columnname, changes));
        }

        [DoNotSerialize]
        public object Tag { get; set; }
    }

}
