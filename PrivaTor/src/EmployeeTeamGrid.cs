/*
 * Lists the teams of the single employee whose ID is in EmployeeID, mirroring the role grid:
 * reloads filter on that employee's link, or return nothing while the ID is Guid.Empty, and create
 * and delete are refused until an ID is set. Adding works through a team picker that hides teams
 * already in the grid, saves a new EmployeeTeam for each pick in one call, and refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using System.Linq.Expressions;
using Selnoto.Classes;
using System.Threading;
using Syncfusion.Data;

namespace PrivaTor
{
    class EmployeeTeamGrid : DynamicDataGrid<EmployeeTeam>
    {
        public EmployeeTeamGrid()
        {
            ColumnsTag = "EmployeeTeams";
            // Team.ID is added to the hidden columns; DoAdd reads the Team.ID values of the loaded
            // rows.
            HiddenColumns.Add(x => x.Team.ID);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Options are wiped after the base sets them, so only column selection, add, delete
            // and multi-select stay on.
            options.Clear();
            options.SelectColumns = true;
            options.AddRows = true;
            options.DeleteRows = true;
            options.MultiSelect = true;
        }

        public Guid EmployeeID { get; set; }

        protected override void Reload(Filters<EmployeeTeam> criteria, Columns<EmployeeTeam> columns, ref SortOrder<EmployeeTeam> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            if(EmployeeID == Guid.Empty)
            {
                criteria.Add(new Filter<EmployeeTeam>().None());
            }
            else
            {
                criteria.Add(CoreUtils.LinkValid(Filter<EmployeeTeam>.Where(x => x.Employee), EmployeeID));
            }

            base.Reload(criteria, columns, ref sort, token, action);
        }
        protected override bool CanCreateItems()
        {
            return EmployeeID != Guid.Empty;
        }
        protected override bool CanDeleteItems(params CoreRow[] rows)
        {
            return EmployeeID != Guid.Empty;
        }

        public override EmployeeTeam CreateItem()
        {
            var result = base.CreateItem();
            // New rows made through CreateItem get the current EmployeeID stamped onto their
            // Employee link.
            result.Employee.ID = EmployeeID;
            return result;
        }

        protected override void DoAdd( bool openEditorOnDirectEdit = false)
        {

            // Distinct team IDs of the loaded rows feed a NotInList filter, so a team already
            // linked cannot be picked again from the dialog.
            var linkedTeams = Data.ExtractValues<EmployeeTeam, Guid>(c => c.Team.ID, true).Distinct().ToArray();
            var teamDialog = new MultiSelectDialog<Team>(FilterBuilder.NotInList<Team, Guid>(Filter<Team>.Where(x => x.ID), linkedTeams), Columns.None<Team>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Name), true);

            if (teamDialog.ShowDialog(null, null, FilterType.Contains))
            {

                
                var teamsForEmployeesMake = new List<EmployeeTeam>();

                foreach (var team in teamDialog.IDs())
                {
                    var employeeTeam = new EmployeeTeam();
                    employeeTeam.Employee.ID = this.EmployeeID;
                    employeeTeam.Team.ID = team;
                    teamsForEmployeesMake.Add(employeeTeam);

                }
                if (teamsForEmployeesMake.Any())
                {
                    // Saved with the note Updated by User only when at least one team was picked;
                    // the grid then reloads and raises its changed notification.
                    new Client<EmployeeTeam>().Save(teamsForEmployeesMake, "Updated by User");
                    Refresh(false, true);
                    this.DoChanged();

                }
            }
        }

    }
}
