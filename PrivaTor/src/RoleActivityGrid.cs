/*
 * Many-to-many grid linking roles to activities, with record count, column selection, adding,
 * deleting and multi-select switched on.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;

namespace PrivaTor
{
    class RoleActivityGrid : DynamicManyToManyGrid<RoleActivity, Role>
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.AddRows = true;
            options.DeleteRows = true;
            options.MultiSelect = true;
        }
    }
}
