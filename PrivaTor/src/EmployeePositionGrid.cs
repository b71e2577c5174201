/*
 * Employee position grid that replaces OrgChart column editors with a NullEditor unless the user
 * may edit the org chart and the global org chart layout is by position.
 */
using System;

using Selnoto.Classes;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class EmployeePositionGrid : DynamicDataGrid<EmployeePosition>
{
    protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
    {
        if (column.ColumnName.StartsWith("OrgChart."))
        {
            if (!Security.IsAllowed<CanEditOrgChart>())
                return new NullEditor();
            // The global settings are loaded each time an OrgChart column editor is requested.
            var settings = new GlobalConfiguration<OrgChartSettings>().Load(true);
            if (settings.Layout != OrgChartLayout.Position)
                return new NullEditor();
        }

        return base.GetEditor(item, column);
    }
}
