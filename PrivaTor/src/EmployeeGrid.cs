/*
 * Lists employees in a filterable, multi-select grid, hiding finished employees unless Show All is
 * toggled, with extra columns for schedules, thumbnails, a map and a per-row menu. Selecting rows
 * enables Send Form, which asks for a digital form, confirms when some selected employees lack an
 * assignment for it, then saves one EmployeeForm per employee. The row menu offers form actions
 * and dialogs for an employee's activities and role forms. OrgChart columns are editable only with
 * CanEditOrgChart permission and the Employee chart layout, and the editor drops the qualification
 * and roster pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.DynamicGrid;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.WPF;
using ObmeLor.Wpf;


using Selnoto.Classes;
using PRS.Shared;
using System.Threading;
using System.Linq.Expressions;
using System.Windows.Controls;
using System.Windows;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    internal class EmployeeGrid : DynamicDataGrid<Employee>
    {
        /// <summary>
        /// Toggled by the Show All button; while false, Reload keeps only employees whose
        /// FinishDate equals DateTime.MinValue.
        /// </summary>
        bool ShowAll = false;

        protected override void Init()
        {
            base.Init();
            HiddenColumns.Add(x => x.Code);

            HiddenColumns.Add(x => x.RosterTemplate.ID);
            HiddenColumns.Add(x => x.RosterTemplate.Code);
            HiddenColumns.Add(x => x.RosterStart);

            ActionColumns.Add(new DynamicScheduleEditorColumn<Employee>());

            HiddenColumns.Add(x => x.ActiveSchedules);
            HiddenColumns.Add(x => x.Thumbnail.ID);
            HiddenColumns.Add(x => x.Thumbnail.FileName);
            // The thumbnail manager sits on the left; the map and menu columns below go on the
            // right.
            ActionColumns.Add(new DynamicImageManagerColumn<Employee>(this, x => x.Thumbnail, true) { Position = DynamicActionColumnPosition.Left });

            ActionColumns.Add(new DynamicMapColumn<Employee>(this, x => x.Address) { Position = DynamicActionColumnPosition.Right });

            ActionColumns.Add(new DynamicMenuColumn(MenuBuild) { Position = DynamicActionColumnPosition.Right });

            AddButton("Show All", Lucide.user, ToggleFinishedEmployees);
            // The button is kept so SelectItems can enable it only while rows are selected.
            SendFormButton = AddButton("Send Form", Lucide.clipboard_list, CreateEmployeeForms);
        }

        private Button? SendFormButton;

        protected override void SelectItems(CoreRow[]? rows)
        {
            base.SelectItems(rows);

            // SendFormButton is assigned in Init, so this relies on Init having run first; null or
            // empty rows disable the button.
            SendFormButton.IsEnabled = (rows != null && rows.Length > 0);
        }

        private bool CreateEmployeeForms(Button button, CoreRow[] rows)
        {
            if (rows.Length == 0)
            {
                MessageBox.Show("Please select at least one row.");
                return false;
            }

            // The lookup filter and columns come from the EmployeeForm.Form link. Only the first
            // chosen form is used below.
            MultiSelectDialog<DigitalForm> dialog = new MultiSelectDialog<DigitalForm>(
                LookupFactory.DefineLookupFilter<EmployeeForm, DigitalForm, DigitalFormLink>(x => x.Form)
                    , LookupFactory.DefineLookupColumns<EmployeeForm, DigitalForm, DigitalFormLink>(x => x.Form)
                        .Add(x => x.ID)
                        .Add(x => x.Description)
                , false);

            if (dialog.ShowDialog())
            {
                DigitalForm Form = dialog.Data().Rows.FirstOrDefault()?.ToObject<DigitalForm>();

                if (Form != null)
                {
                    // Collects the IDs of employees the chosen form is assigned to through
                    // EmployeeDigitalForm, querying only the Employee.ID column.
                    var AssignedForms = Client.Query<EmployeeDigitalForm>(FilterBuilder.IsEqualTo(Filter<EmployeeDigitalForm>.Where(x => x.Form.ID), Form.ID), Columns.None<EmployeeDigitalForm>().Add(x => x.Employee.ID))
                        .Rows.Select(x => x.Get<EmployeeDigitalForm, Guid>(x => x.Employee.ID)).ToArray();

                    var Employees = rows.Select(x => x.ToObject<Employee>()).ToArray();

                    // Selected employees missing from that ID list need confirmation before the
                    // form is sent to them.
                    var UnassignedEmployees = Employees.Where(x => !AssignedForms.Contains(x.ID)).ToArray();

                    if (UnassignedEmployees.Any())
                    {
                        string msg = "The selected form is not usually available for ";
                        // For codes A, B and C the text reads "A,B and C ... their roles". A
                        // single employee gives just its code and "role".
                        if (UnassignedEmployees.Length == 1)
                            msg += UnassignedEmployees[0].Code;
                        else
                            msg += string.Join(',', UnassignedEmployees.Take(UnassignedEmployees.Length - 1).Select(x => x.Code)) + " and " + UnassignedEmployees.Last().Code;
                        msg += ", since it has not been assigned to their role";
                        if (UnassignedEmployees.Length > 1)
                            msg += "s";
                        msg += "; do you still wish to send this form?";
                        if (MessageBox.Show(msg, "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                        {
                            MessageBox.Show("Sending form cancelled.");
                            return false;
                        }
                    }

                    // Builds one EmployeeForm per selected employee, carrying the form's ID and
                    // description, and saves them all in a single call.
                    var Forms = new List<EmployeeForm>(rows.Length);
                    foreach (var Employee in Employees)
                    {
                        EmployeeForm Form2 = new EmployeeForm
                        {
                            Form = { ID = Form.ID },
                            Description = Form.Description,
                            Parent = { ID = Employee.ID },
                        };
                        Forms.Add(Form2);
                    }
                    Client.Save(Forms, "Assigned to employee by user");
                    MessageBox.Show("Form sent.");
                }
            }
            // Returns false on every path, including after a successful save.
            return false;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            // MultiSelect lets Send Form act on several employees at once.
            options.FilterRows = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
        }

        void MenuBuild(DynamicMenuColumn column, CoreRow row)
        {
            // A null row gets no menu items.
            if (row == null)
                return;
            var Roles = column.AddItem("Digital Forms", null, null);

            // Fills the Digital Forms submenu for this employee's ID; row.ToObject is passed as a
            // delegate rather than called here.
            DynamicGridUtils.PopulateFormMenu<EmployeeForm, Employee, EmployeeLink>(Roles, row.Get<Employee, Guid>(x => x.ID), row.ToObject<Employee>);

            column.AddSeparator();
            column.AddItem("Activities", Lucide.award, ShowActivitiesWindow);
            column.AddItem("Available Forms", Lucide.clipboard_list, ShowRoleFormsWindow);
        }

        void ShowActivitiesWindow(CoreRow row)
        {
            if (row == null)
                return;
            var grid = new EmployeeActivityGrid();
            grid.Left = row.ToObject<Employee>();
            var window = DynamicGridUtils.CreateGridWindow("Employee Activities", grid, false);
            window.ShowDialog();
        }
        void ShowRoleFormsWindow(CoreRow row)
        {
            if (row == null)
                return;
            var grid = new EmployeeRoleFormGrid();
            grid.Left = row.ToObject<Employee>();
            var window = DynamicGridUtils.CreateGridWindow("Employee Role Forms", grid, false);
            window.ShowDialog();
        }
        /// <summary>
        /// ShowActivities and ShowRoleForms require exactly one selected row. They show a message
        /// otherwise and return false in every case.
        /// </summary>
        bool ShowActivities(Button button, CoreRow[] rows)
        {
            if (rows.Length == 0)
                MessageBox.Show("Please select an employee.");
            else if (rows.Length > 1)
                MessageBox.Show("Please select only one employee");
            else
                ShowActivitiesWindow(rows[0]);

            return false;
        }
        bool ShowRoleForms(Button button, CoreRow[] rows)
        {
            if (rows.Length == 0)
                MessageBox.Show("Please select an employee.");
            else if (rows.Length > 1)
                MessageBox.Show("Please select only one employee");
            else
                ShowRoleFormsWindow(rows[0]);

            return false;
        }

        private Boolean ToggleFinishedEmployees(Button btn, CoreRow[] rows)
        {
            // Flips the filter flag and relabels the button, which reads "Hide Finished" while all
            // employees are shown.
            ShowAll = !ShowAll;

            UpdateButton(btn, Lucide.user, ShowAll ? "Hide Finished" : "Show All");

            return true;
        }

        protected override void Reload(Filters<Employee> criteria, Columns<Employee> columns, ref SortOrder<Employee> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The extra condition is appended to the caller's criteria before the base load runs.
            if (!ShowAll)
                criteria.Add(FilterBuilder.IsEqualTo(Filter<Employee>.Where(x => x.FinishDate), DateTime.MinValue));

            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            // Columns prefixed "OrgChart." get a NullEditor unless the user holds CanEditOrgChart
            // and the global OrgChart settings use the Employee layout. The settings are loaded on
            // each call.
            if (column.ColumnName.StartsWith("OrgChart."))
            {
                if (!Security.IsAllowed<CanEditOrgChart>())
                    return new NullEditor();
                var settings = new GlobalConfiguration<OrgChartSettings>("").Load();
                if (settings.Layout != OrgChartLayout.Employee)
                    return new NullEditor();
            }
            return base.GetEditor(item, column);
        }

        public override DynamicEditorPages LoadEditorPages( Employee item )
        {
            var pages = base.LoadEditorPages(item);

            // Qualification and roster item pages are removed from the editor pages if they are
            // present.
            RemoveGrid<EmployeeQualification>(pages);

            RemoveGrid<EmployeeRosterItem>(pages);

            return pages;
        }

        private static void RemoveGrid<T>(DynamicEditorPages pages) where T : Entity, new()
        {
            // A page matches when its type implements IDynamicGrid<T> for this T; only the first
            // match is removed.
            var grid = pages.FirstOrDefault(x => x.GetType().GetInterfaceDefinition(typeof(IDynamicGrid<>))?.GenericTypeArguments[0] == typeof(T));
            if (grid != null)
                pages.Remove(grid);
        }
    }
}
