/*
 * Role grid whose OrgChart fields are editable only for users allowed to edit the org chart, and
 * only while the global org chart layout is by role; otherwise those columns get a NullEditor.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class RoleGrid: DynamicDataGrid<Role>
    { 
        protected override BaseEditor? GetEditor(object item, DynamicGridColumn column)
        {
            if (column.ColumnName.StartsWith("OrgChart."))
            {
                if (!Security.IsAllowed<CanEditOrgChart>()) return new NullEditor();
                
                // The settings are loaded again for every OrgChart column requested.
                var config = new GlobalConfiguration<OrgChartSettings>("").Load(true);
                if (config.Layout != OrgChartLayout.Role)
                    return new NullEditor();
                
            }
            
            return base.GetEditor(item, column);
        }
    }
}
