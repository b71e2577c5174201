/*
 * Shows a grid of employees against qualifications, where each cell holds the expiry date of a
 * qualification the employee has, a marker that it is required but missing, or a marker that it is
 * neither. Setup must run first: it loads every employee and qualification ID into the Employees
 * and Qualifications visibility maps, merging saved choices from Properties, and wires the header
 * and double-tap handling. Refresh then queries only the visible IDs, builds CoreTable with one
 * GUID-named column per qualification and one row per employee, binds it to the grid, and records
 * QualificationIDs and EmployeeIDs so grid indexes can be mapped back to records. Context menus,
 * tooltips, editing and export all read those lists and the table, and visibility changes are
 * written back into Properties before Refresh rebuilds everything.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Helpers;
using Syncfusion.UI.Xaml.ScrollAxis;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for EmployeeQualificationDashboard.xaml
    /// </summary>
    public partial class EmployeeQualificationDashboard : UserControl, IDashboardWidget<WidgetGroups.HumanResources, EmployeeQualificationDashboardProperties>, ICorePanel, 
        IRequiresCanView<EmployeeQualification>, IHeaderDashboard
    {
        
        /// <summary>
        /// Saved widget settings. Its Employees and Qualifications maps record visibility per ID,
        /// and a null map means the defaults computed in Setup are used.
        /// </summary>
        public EmployeeQualificationDashboardProperties Properties { get; set; }
        
        public event LoadSettings<EmployeeQualificationDashboardProperties> LoadSettings;
        public event SaveSettings<EmployeeQualificationDashboardProperties> SaveSettings;

        /// <summary>
        /// The grid's bound source, produced from CoreTable in Refresh; GetDataRowIndex looks
        /// display rows up in it.
        /// </summary>
        private DataTable DataTable;
        /// <summary>
        /// Built anew by each Refresh and null until the first one, so the menu and export paths
        /// need Refresh to have run.
        /// </summary>
        private CoreTable? CoreTable;
        
        private Filter<Employee> EmployeeFilter { get; set; } = new Filter<Employee>().All()
            .And(FilterBuilder.IsLessThan(FilterBuilder.IsEqualTo(Filter<Employee>.Where(x => x.StartDate), DateTime.MinValue).Or(x => x.StartDate), DateTime.Now)
                .And(FilterBuilder.IsGreaterThan(FilterBuilder.IsEqualTo(Filter<Employee>.Where(x => x.FinishDate), DateTime.MinValue).Or(x => x.FinishDate), DateTime.Now)));

        
        public DashboardHeader Header { get; set; } = new DashboardHeader();
        
        List<Guid> AllEmployees;

        /// <summary>
        /// Visibility maps keyed by entity ID, where true means the employee or qualification is
        /// shown. They are filled by Setup, LoadEmployees or LoadQualifications and edited by the
        /// menus.
        /// </summary>
        Dictionary<Guid, bool> Employees;
        Dictionary<Guid, bool> Qualifications;
        
        
        
        /// <summary>
        /// Maps a qualification ID to its description; used to turn the GUID column names into
        /// readable headers.
        /// </summary>
        Dictionary<Guid, String> ColumnHeaders;

        /// <summary>
        /// Holds the qualification column order, so grid column c (c ≥ 1) belongs to
        /// QualificationIDs[c - 1]. EmployeeIDs holds the employee of each table row, in the same
        /// order as CoreTable.Rows.
        /// </summary>
        private List<Guid> QualificationIDs;
        private List<Guid> EmployeeIDs;

        /// <summary>
        /// Markers stored in cells with no held qualification. A cell holding a DateTime means the
        /// employee has the qualification, with DateTime.MaxValue standing for no expiry.
        /// </summary>
        public enum CellValue
        {
            None,
            Required
        }
        
        public EmployeeQualificationDashboard()
        {
            InitializeComponent();
        }
        

        /// <summary>
        /// Requires Setup to have filled Employees and Qualifications. Rebuilds the whole table
        /// from the server for the visible employees and qualifications, then rebinds the grid, so
        /// every selection change or edit goes through here.
        /// </summary>
        public void Refresh()
        {
            CoreTable = new CoreTable("Qualifications");
            ColumnHeaders = new Dictionary<Guid, string>();
            
            var employeeFilter = EmployeeFilter;

            // Only employees flagged visible are queried, and the same ID list restricts the held
            // and required qualification queries.
            var IDs = Employees.Where(x => x.Value).Select(x => x.Key).ToArray();

            // All four queries travel in one round trip. The required-qualification query has no
            // key and is read back by type further down.
            var results = Client.QueryMultiple(new IKeyedQueryDef[]
            {
                new KeyedQueryDef<Employee>(
                    "Employee", 
                    FilterBuilder.InList(
                        Filter<Employee>.Where(x => x.ID), 
                        IDs),
                    Columns.None<Employee>()
                        .Add(x => x.ID)
                        .Add(x => x.Name),
                    null,
                    null),
                new KeyedQueryDef<EmployeeQualification>(
                    "EmployeeQualification", 
                    FilterBuilder.InList(
                        Filter<EmployeeQualification>.Where(x => x.Employee.ID),
                        IDs),
                    Columns.None<EmployeeQualification>()
                        .Add(x => x.Employee.ID)
                        .Add(x => x.Qualification.ID)
                        .Add(x => x.Expiry),
                    null,
                    null),
                new KeyedQueryDef<Qualification>(
                    "Qualification", 
                    FilterBuilder.InList(
                        Filter<Qualification>.Where(x => x.ID),
                        Qualifications.Where(x => x.Value).Select(x => x.Key).ToArray()), 
                    Columns.None<Qualification>()
                        .Add(x => x.ID)
                        .Add(x => x.Description),
                    null,
                    null),
                new KeyedQueryDef<EmployeeRequiredQualification>(
                    FilterBuilder.InList(
                        Filter<EmployeeRequiredQualification>.Where(x => x.Employee.ID),
                        IDs),
                    Columns.None<EmployeeRequiredQualification>()
                        .Add(x => x.Employee.ID)
                        .Add(x => x.Qualification.ID),
                    null,
                    null)

            });
            
            // Column 0 holds the employee name and every later column is a qualification, which is
            // why grid column indexes are shifted by one against QualificationIDs.
            CoreTable.Columns.Add(new CoreColumn()
            {
                ColumnName = "Employee",
                DataType = typeof(string),
            });
            var qualifications = new List<Guid>();
            foreach (var row in results["Qualification"].Rows)
            {
                var id = row.Get<Qualification, Guid>(x => x.ID, true);
                // Skips repeated IDs, which also keeps ColumnHeaders.Add from meeting a duplicate
                // key.
                if (!qualifications.Contains(id))
                {
                    // The column is named by the qualification's GUID so
                    // DataGrid_AutoGeneratingColumn can recognise it and swap in the description.
                    CoreTable.Columns.Add(new CoreColumn()
                    {
                        ColumnName = id.ToString(),
                        DataType = typeof(object),
                    });
                    qualifications.Add(id);
                    ColumnHeaders.Add(id, row.Get<Qualification, string>(x => x.Description, true));
                }
            }

            QualificationIDs = qualifications;
            EmployeeIDs = new List<Guid>();
            
            // Maps each employee ID to the set of qualification IDs they must hold, e.g. {E1: {Q1,
            // Q3}}.
            var required = results.Get<EmployeeRequiredQualification>().ToObjects<EmployeeRequiredQualification>()
                .GroupBy(x => x.Employee.ID, x => x.Qualification.ID)
                .ToDictionary(x => x.Key, x => x.ToHashSet());

            var employeeQualifications = results["EmployeeQualification"];
            
            foreach (var employee in results["Employee"].Rows)
            {
                var employeeID = employee.Get<Employee, Guid>(x => x.ID, true); 
                EmployeeIDs.Add(employeeID);
                // Employees with no requirements get an empty set, so the lookup below needs no
                // null check.
                var requiredEmployee =  required.GetValueOrDefault(employeeID) ?? new HashSet<Guid>();
                
                // The row's values are built in column order: the name first, then one entry per
                // qualification in the order of qualifications.
                var cell = new List<object?>() {employee["Name"]};
                var empQuals = employeeQualifications.Rows.Where(x => x.Get<EmployeeQualification, Guid>(x => x.Employee.ID, true) == employeeID).ToList();
                foreach (var qualification in qualifications)
                {
                    // If more than one record exists for the same employee and qualification, the
                    // first returned row decides the cell.
                    var empQual = empQuals.FirstOrDefault(x => x.Get<EmployeeQualification, Guid>(x => x.Qualification.ID, true) == qualification);
                    if(empQual != null)
                    { 
                        var expiry = empQual.Get<EmployeeQualification, DateTime>(x => x.Expiry, true);
                        // DateTime.MinValue and DateTime.MaxValue are both folded into MaxValue,
                        // so a held qualification without a real expiry always shows as one value,
                        // which DoExport writes as Permanent. Example: with columns Q1, Q2, Q3, an
                        // employee holding Q1 until date d, required to hold Q2 and not Q3, gets
                        // the row [Name, d, Required, None].
                        if(expiry == DateTime.MinValue || expiry == DateTime.MaxValue)
                            cell.Add(DateTime.MaxValue);
                        else
                            cell.Add(expiry);
                    }
                    else if(requiredEmployee.Contains(qualification))
                        cell.Add(CellValue.Required);
                    else
                        cell.Add(CellValue.None);
                }
                
                // Rows are added in the same order as EmployeeIDs, which the index lookups
                // elsewhere depend on.
                var row = CoreTable.NewRow(false);
                row.LoadValues(cell);
                CoreTable.Rows.Add(row);
            }
            
            DataTable = CoreTable.ToDataTable();
            DataGrid.ItemsSource = DataTable;

            // After binding, the CoreTable columns are renamed to descriptions so the Hide menu
            // item and the export show readable names.
            foreach (var col in CoreTable.Columns)
            {
                if (Guid.TryParse(col.ColumnName, out var qualid))
                    col.ColumnName = ColumnHeaders[qualid];
            }
        }

        /// <summary>
        /// DateTime.MinValue means no date set. Example: an unset start and a finish next week give
        /// active; a finish yesterday gives inactive.
        /// </summary>
        public static bool IsEmployeeActive(Employee employee)
        {
            return (employee.StartDate == DateTime.MinValue || employee.StartDate < DateTime.Now) &&
                   (employee.FinishDate == DateTime.MinValue || employee.FinishDate > DateTime.Now);
        }
        
        /// <summary>
        /// Rebuilds Employees the same way Setup does. Activity decides the default, but once
        /// Properties.Employees exists, every ID missing from it is shown and every listed ID takes
        /// its saved flag, so activity no longer matters. Example: saved {A: false} plus a new
        /// inactive employee B gives {A: false, B: true}.
        /// </summary>
        void LoadEmployees()
        {
            var employees = Client.Query<Employee>(null, Columns.None<Employee>().Add(x => x.ID).Add(x => x.StartDate).Add(x => x.FinishDate))
                .ToObjects<Employee>().ToDictionary(x => x.ID, IsEmployeeActive);

            if (Properties.Employees != null)
            {
                employees = employees
                    .ToDictionary(x => x.Key, x => !Properties.Employees.ContainsKey(x.Key) || Properties
                    .Employees[x.Key]);
            }

            this.Employees = employees;
        }

        /// <summary>
        /// Every qualification is visible by default. Saved flags override this, and IDs missing
        /// from the saved map are shown.
        /// </summary>
        void LoadQualifications()
        {
            var qualifications = Client.Query<Qualification>(null, Columns.None<Qualification>().Add(x => x.ID)).Rows.Select(x => x.Get<Qualification, Guid>(x => x.ID, true))
                .ToDictionary(x => x, x => true);
            
            if (Properties.Qualifications != null)
            {
                qualifications = qualifications
                    .ToDictionary(x => x.Key, x => !Properties.Qualifications.ContainsKey(x.Key) ||
                                                   Properties.Qualifications[x.Key]);
            }

            this.Qualifications = qualifications;
        }
        
        /// <summary>
        /// Must run after Properties is assigned and before Refresh, since it reads Properties and
        /// fills the maps Refresh depends on. It does the work of LoadEmployees and
        /// LoadQualifications in one combined query.
        /// </summary>
        public void Setup()
        {
            var employeeFilter = EmployeeFilter;
            
            var results = Client.QueryMultiple(new IKeyedQueryDef[]
            {
                new KeyedQueryDef<Employee>(
                    "Employee", 
                    new Filter<Employee>().All(),
                    Columns.None<Employee>()
                        .Add(x => x.ID)
                        .Add(x => x.StartDate)
                        .Add(x => x.FinishDate),
                    null,
                    null),
                new KeyedQueryDef<Qualification>(
                "Qualification", 
                new Filter<Qualification>().All(), 
                Columns.None<Qualification>()
                    .Add(x => x.ID),
                    null,
                    null)
            });
                
            var employees = results["Employee"].ToObjects<Employee>()
                .ToDictionary(x => x.ID, IsEmployeeActive);

            if (Properties.Employees != null)
            {
                employees = employees
                    .ToDictionary(x => x.Key, x => !Properties.Employees.ContainsKey(x.Key) || Properties.Employees[x.Key]);
                
            }

            var qualifications = results["Qualification"].Rows.Select(x => x.Get<Qualification, Guid>(x => x.ID, true))
                .ToDictionary(x => x, x => true);
            
            if (Properties.Qualifications != null)
            {
                qualifications = qualifications
                    .ToDictionary(x => x.Key, x => !Properties.Qualifications.ContainsKey(x.Key) ||
                                                   Properties.Qualifications[x.Key]);
            }
            
            this.Employees = employees;
            this.Qualifications = qualifications;
            
            // A double-tap on a cell opens the edit dialog through DoEditQualification.
            DataGrid.CellDoubleTapped += DataGrid_CellDoubleTapped;
            
            SetupHeader();

        }
        

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
            
        }
        
        /// <summary>
        /// Qualification columns are identified by header text that parses as a GUID; any other
        /// column is treated as the employee name column.
        /// </summary>
        private void DataGrid_AutoGeneratingColumn(object? sender, AutoGeneratingColumnArgs e)
        {
            var template = e.Column.ValueBinding as Binding;
            // Columns without a plain Binding are left untouched.
            if (template == null) return;
            
            if (Guid.TryParse(e.Column.HeaderText, out var id))
            {
                e.Column.HeaderStyle = Resources["QualificationHeaderStyle"] as Style;
                e.Column.HeaderText = ColumnHeaders[id];
                e.Column.Width = 55;
                e.Column.TextAlignment = TextAlignment.Center;

                e.Column.ShowHeaderToolTip = true;
                e.Column.ShowToolTip = true;

                // The background comes from a converter that is given this control and bound to
                // the raw cell value. DisplayBinding passes the same value through
                // CellContentConverter for the shown content, while the raw DateTime or CellValue
                // stays in the row for menus and tooltips.
                var colourStyle = new Style();
                colourStyle.Setters.Add(new Setter(BackgroundProperty, new Binding(template.Path.Path)
                    { Converter = new CellBackgroundConverter(this) }));
                e.Column.CellStyle = colourStyle;

                e.Column.DisplayBinding = new Binding()
                    {Path = new PropertyPath(e.Column.MappingName), Converter = new CellContentConverter()};
            }
            else
            {
                e.Column.HeaderStyle = Resources["EmployeeHeaderStyle"] as Style;
            }
        }

        /// <summary>
        /// Returns true only for cells marked Required, filling the tooltip with the employee name
        /// from column 0 and the column's header text. Every other cell gets no tooltip.
        /// </summary>
        private bool OpenCellTooltip(ToolTip tooltip, int row, int column)
        {
            var data = GetCellData(row, column);
            if (data is CellValue state)
            {
                if (state == CellValue.Required)
                {
                    tooltip.Content =
                        new TextBlock()
                        {
                            Text = $"{GetRowHeader(row)} requires '{GetColumnHeader(column)}', but they do not have it."
                        };
                    return true;
                }
            }

            return false;
            
        }
        
        
        /// <summary>
        /// Locates the cell under the pointer in the visual container. Row 0 is the header row and
        /// column 0 the name column, and for those the tooltip is left untouched.
        /// </summary>
        private void DataGrid_CellToolTipOpening(object? sender, GridCellToolTipOpeningEventArgs e)
        {
            var container = GridHelper.GetVisualContainer(DataGrid);
            var position = Mouse.GetPosition(container);
            var rowColIndex = container.PointToCellRowColumnIndex(position);

            if (rowColIndex.RowIndex <= 0 || rowColIndex.ColumnIndex <= 0) return;

            // Closing and collapsing the tooltip keeps an empty one from showing over cells with
            // nothing to report.
            if (!OpenCellTooltip(e.ToolTip, rowColIndex.RowIndex, rowColIndex.ColumnIndex))
            {
                e.ToolTip.IsOpen = false;
                e.ToolTip.Visibility = Visibility.Collapsed;
                return;
            }

            e.ToolTip.Visibility = Visibility.Visible;

        }
        
        
        /// <summary>
        /// The header row and name column are ignored; only data cells lead to an edit.
        /// </summary>
        private void DataGrid_CellDoubleTapped(object? sender, GridCellDoubleTappedEventArgs e)
        {
            var row = e.RowColumnIndex.RowIndex;
            var column = e.RowColumnIndex.ColumnIndex;
            if (row <= 0 || column <= 0) return;
            
            DoEditQualification(row, column);
        }
        
        
        
        /// <summary>
        /// Only cells holding a DateTime, meaning a held qualification, get an Edit item. None and
        /// Required cells get a placeholder item and no edit action.
        /// </summary>
        private void PopulateCellMenu(ContextMenu menu, int row, int column)
        {
            var data = GetCellData(row, column);
            if (data == null || data is not DateTime)
            {
                menu.AddItem("No Qualification", null, null, false);
                return;
            }
            
            menu.AddItem("Edit Qualification", null, new Tuple<int, int>(row, column), EditQualification_Click);
        }

        /// <summary>
        /// The menu item carries the row and column captured when the menu was built.
        /// </summary>
        private void EditQualification_Click(Tuple<int,int> obj)
        {
            var row = obj.Item1;
            var column = obj.Item2;

            DoEditQualification(row, column);
        }
        
        /// <summary>
        /// Rebuilds the context menu on each opening from the cell under the pointer. Row 0 offers
        /// qualification choices, column 0 offers employee choices, and a data cell goes to
        /// PopulateCellMenu. The corner cell meets both of the first two conditions and gets both
        /// groups.
        /// </summary>
        private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var container = GridHelper.GetVisualContainer(DataGrid);
            var position = Mouse.GetPosition(container);
            var rowColIndex = container.PointToCellRowColumnIndex(position);
            
            var menu = DataGrid.ContextMenu;
            menu.Items.Clear();
            
            if (rowColIndex.RowIndex == 0)
            {
                menu.AddItem("Select Qualifications", null, SelectQualification_Click);
                // Reset appears only when a saved qualification map exists. Clearing it and
                // reloading makes every qualification visible again.
                if (Properties.Qualifications != null)
                    menu.AddItem("Reset to Default", null, () =>
                    {
                        Properties.Qualifications = null;
                        LoadQualifications();
                        Refresh();
                    });
                if (rowColIndex.ColumnIndex > 0)
                {

                    // The grid column index equals the CoreTable column index because column 0 is
                    // the name in both; the ID list is offset by one.
                    var column = CoreTable.Columns[rowColIndex.ColumnIndex];
                    var item = new MenuItem();
                    item.Header = $"Hide '{column.ColumnName}'";
                    item.Click += (o, args) =>
                    {
                        // The flag is changed in the live map, and that same map is stored in
                        // Properties before Refresh drops the column.
                        Qualifications[QualificationIDs[rowColIndex.ColumnIndex - 1]] = false;
                        Properties.Qualifications = Qualifications;
                        Refresh();
                    };

                    menu.Items.Add(item);
                }
            }

            if (rowColIndex.ColumnIndex == 0)
            {
                menu.AddItem("Select Employees", null, SelectEmployee_Click);
                if (Properties.Employees != null)
                    menu.AddItem("Reset to Default", null, () =>
                    {
                        Properties.Employees = null;
                        LoadEmployees();
                        Refresh();
                    });
                // Row 0 is the header, so only data rows are resolved.
                var dataRow = rowColIndex.RowIndex > 0 ? GetDataRowIndex(rowColIndex.RowIndex) : -1;
                if (dataRow >= 0)
                {
                    // The display row is resolved to its data row; CoreTable rows are in the same
                    // order as EmployeeIDs.
                    var row = CoreTable.Rows[dataRow];
                    var item = new MenuItem();
                    item.Header = $"Hide '{row["Employee"]}'";
                    item.Click += (o, args) =>
                    {
                        // dataRow was resolved when the menu opened, so the item hides the
                        // employee that was under the pointer at that moment.
                        Employees[EmployeeIDs[dataRow]] = false;
                        Properties.Employees = Employees;
                        Refresh();
                    };

                    menu.Items.Add(item);

                }
            }

            // Cell options are added only for data cells, after any header groups.
            if(rowColIndex.RowIndex > 0 && rowColIndex.ColumnIndex > 0)
                PopulateCellMenu(menu, rowColIndex.RowIndex, rowColIndex.ColumnIndex);

        }
        
        /// <summary>
        /// Visible employees are preselected. Afterwards, every known ID becomes visible exactly
        /// when the window's Entities contain it. IDs the window returns that are not already in
        /// Employees are dropped, because only existing keys are rebuilt.
        /// </summary>
        private void SelectEmployee_Click()
        {
            var window = new EntitySelectionWindow(typeof(Employee),
                Employees.Where(x => x.Value).Select(x => x.Key).ToHashSet(), typeof(EmployeeSelectionGrid));
            window.ShowDialog();

            Employees = Employees
                .ToDictionary(x => x.Key, x => window.Entities.Contains(x.Key));
            Properties.Employees = Employees;
            
            Refresh();
        }
        
        
        /// <summary>
        /// Follows the same flow as SelectEmployee_Click, for qualifications and without a custom
        /// selection grid type.
        /// </summary>
        private void SelectQualification_Click()
        {
            var window = new EntitySelectionWindow(typeof(Qualification),
                Qualifications.Where(x => x.Value).Select(x => x.Key).ToHashSet(), null);
            window.ShowDialog();

            Qualifications = Qualifications
                .ToDictionary(x => x.Key, x => window.Entities.Contains(x.Key));
            Properties.Qualifications = Qualifications;
            
            Refresh();
        }

        /// <summary>
        /// Replaces any header content with a single Export button on the right, inside a
        /// BeginUpdate/EndUpdate pair.
        /// </summary>
        public void SetupHeader()
        {
            var button = new Button()
            {
                Content = "Export",
                Padding = new Thickness(5)
            };
            button.Click += (o, e) => DoExport();

            Header
                .BeginUpdate()
                .Clear()
                .AddRight(button);
            Header.EndUpdate();
        }

        /// <summary>
        /// Exports a copy of CoreTable so the bound table keeps its DateTime and CellValue values.
        /// Column names come from CoreTable, which Refresh has already renamed to descriptions.
        /// </summary>
        private void DoExport()
        {
            var coretable = new CoreTable(CoreTable.TableName);
            
            coretable.LoadColumns(CoreTable.Columns);
            foreach (var row in CoreTable.Rows)
            {
                var newrow = coretable.NewRow(false);
                foreach (var cell in row.Values)
                {
                    // Dates are rewritten: MaxValue becomes Permanent, MinValue becomes an empty
                    // string, and real expiries stay as dates.
                    if(cell is DateTime date)
                    {
                        if(date == DateTime.MaxValue)
                            newrow.Values.Add("Permanent");
                        else if(date == DateTime.MinValue)
                            newrow.Values.Add("");
                        else
                            newrow.Values.Add(date);
                    }
                    else if (cell is CellValue)
                    {
                        // Required and None both export as blank, so the file does not separate
                        // missing required qualifications from unrelated ones.
                        newrow.Values.Add("");
                    }
                    else
                    {
                        // Employee names and any other values pass through unchanged.
                        newrow.Values.Add(cell);
                    }
                }
                coretable.Rows.Add(newrow);
            }
            
            
            ExcelExporter.DoExport(coretable, "EmployeeQualifications");
        }

        /// <summary>
        /// Shared by the double-tap handler and the context menu. Cells with no stored record
        /// return early. Otherwise the record is opened in an edit dialog, saved with an audit note
        /// only when EditItems returns true, and the table is rebuilt.
        /// </summary>
        private void DoEditQualification(int row, int column)
        {
            var employmentqualification = GetCellEmployeeQualification(row, column);
            if (employmentqualification == null) return;
            var grid = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), typeof(EmployeeQualification)) as DynamicDataGrid<EmployeeQualification>;
            if (grid.EditItems(new EmployeeQualification[] { employmentqualification }))
            {
                var client = new Client<EmployeeQualification>();
                client.Save(employmentqualification, "Edited by user from dashboard");
                Refresh();
            }
        }
        
        /// <summary>
        /// Loads the record from the server rather than from the table, so the editor works on the
        /// complete record. Returns null for non-data rows or when the employee does not hold the
        /// qualification.
        /// </summary>
        private EmployeeQualification? GetCellEmployeeQualification(int row, int column)
        {
            // The display row is resolved to its data row; column indexes are one-based against
            // the list because column 0 is the employee name.
            var dataRow = GetDataRowIndex(row);
            if (dataRow < 0) return null;
            var employeeID = EmployeeIDs[dataRow];
            var qualificationID = QualificationIDs[column - 1];
            
            var employeeQualification = new Client<EmployeeQualification>().Query(
                    FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(
                        Filter<EmployeeQualification>.Where(x => x.Employee.ID), employeeID)
                    .And(x => x.Qualification.ID), qualificationID))
                .Rows.FirstOrDefault()?.ToObject<EmployeeQualification>();
            
            return employeeQualification;
        }
        
        /// <summary>
        /// Converts a display row to a DataTable row index through the row's DataRowView, so the
        /// mapping holds even when the grid shows rows in a different order. Returns -1 for header
        /// or non-data rows.
        /// </summary>
        private int GetDataRowIndex(int row)
        {
            var gridCellInfo = SelectionHelper.GetGridCellInfo(DataGrid, new RowColumnIndex(row, 0));
            if (!gridCellInfo.IsDataRowCell || gridCellInfo.RowData is not DataRowView view) return -1;
            return DataTable.Rows.IndexOf(view.Row);
        }

        /// <summary>
        /// Reads the underlying value through the view's property accessor by the column's
        /// MappingName, so callers get the raw DateTime, CellValue or name rather than the
        /// displayed text. Returns null outside data rows.
        /// </summary>
        private object? GetCellData(int row, int column)
        {
            var gridCellInfo = SelectionHelper.GetGridCellInfo(DataGrid, new RowColumnIndex(row, column));
            if (!gridCellInfo.IsDataRowCell) return null;

            var data = DataGrid.View.GetPropertyAccessProvider().GetValue(gridCellInfo.RowData, gridCellInfo.Column.MappingName);
            return data;
        }

        /// <summary>
        /// Reads the realised header cell's content, which gives the description set during column
        /// generation. Returns an empty string when the header cell is not available.
        /// </summary>
        private string GetColumnHeader(int column)
        {
            var col = DataGrid.GetHeaderCell(DataGrid.Columns[column]);
            if (col == null) return "";

            return col.Content?.ToString() ?? "";
        }

        /// <summary>
        /// Column 0 holds the employee name, so this gives the name for a data row or an empty
        /// string otherwise.
        /// </summary>
        private string GetRowHeader(int row)
        {
            return GetCellData(row, 0)?.ToString() ?? "";
        }
        
    }
}
