/*
 * Shows the EmployeeRole rows of one employee, chosen by setting EmployeeID. Reloads are filtered
 * to that employee, or to nothing while EmployeeID is Guid.Empty, and creating or deleting is
 * allowed only once an ID is set. Adding does not open an editor: it offers roles not yet linked
 * in a multi-select dialog, saves one EmployeeRole per chosen role, then refreshes.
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
    class EmployeeRoleGrid : DynamicDataGrid<EmployeeRole>
    {
        public EmployeeRoleGrid()
        {
            ColumnsTag = "EmployeeRoles";
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing after the base call discards the base's defaults, leaving only the four
            // options set below.
            options.Clear();
            options.SelectColumns = true;
            options.AddRows = true;
            options.DeleteRows = true;
            options.MultiSelect = true;
        }


        public Guid EmployeeID { get; set; }

        protected override void Reload(Filters<EmployeeRole> criteria, Columns<EmployeeRole> columns, ref SortOrder<EmployeeRole> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            if (EmployeeID == Guid.Empty)
            {
                // With no employee, the None filter returns no rows instead of every employee's
                // roles.
                criteria.Add(new Filter<EmployeeRole>().None());
            }
            else
            {
                criteria.Add(CoreUtils.LinkValid(Filter<EmployeeRole>.Where(x => x.Employee), EmployeeID));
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

        public override EmployeeRole CreateItem()
        {
            var result = base.CreateItem();
            result.Employee.ID = EmployeeID;
            return result;
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Role IDs already linked in the loaded rows, de-duplicated; the dialog excludes them,
            // so if roles A and B are shown, only other roles are offered.
            var linkedRoles = Data.ExtractValues<EmployeeRole, Guid>(c => c.Role.ID, true).Distinct().ToArray();

            var roleDialog = new MultiSelectDialog<Role>(FilterBuilder.NotInList<Role, Guid>(Filter<Role>.Where(x => x.ID), linkedRoles), Columns.None<Role>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Description), true);
            if(roleDialog.ShowDialog(null, null, FilterType.Contains))
            {

                var rolesForEmp = new List<EmployeeRole>();
                foreach (var role in roleDialog.IDs())
                {
                    var employeeRole = new EmployeeRole();
                    employeeRole.Employee.ID = this.EmployeeID;
                    employeeRole.Role.ID = role;
                    rolesForEmp.Add(employeeRole);

                }
                if (rolesForEmp.Any())
                {
                    // One Save for all new links with an audit note; nothing is saved when no role
                    // was chosen. The refresh then reloads the rows and DoChanged signals the
                    // change.
                    new Client<EmployeeRole>().Save(rolesForEmp, "Updated by User");
                    Refresh(false, true);
                    this.DoChanged();

                }
            }
        }

    }
}
