/*
 * A many-to-many grid that links employees and teams through EmployeeTeam, with adding, deleting,
 * column selection, multi-select and a record count turned on.
 */
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;
using ObmeLor.Clients;
using Selnoto.Classes;

namespace PrivaTor
{
    public class TeamEmployeeGrid : DynamicManyToManyGrid<EmployeeTeam, Team>
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.RecordCount = true;
            options.AddRows = true;
            options.DeleteRows = true; 
            options.SelectColumns = true;
            options.MultiSelect = true;
        }
    }
}
