/*
 * Many-to-many grid linking Activity records through RoleActivity; after the base options are set,
 * it turns on record count, column selection, adding, deleting and multi-row selection.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

internal class ActivityRoleGrid : DynamicManyToManyGrid<RoleActivity, Activity>
{
    public ActivityRoleGrid()
    {
    }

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
