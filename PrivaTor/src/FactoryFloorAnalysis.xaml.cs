/*
 * Builds a grid that compares estimated and recorded hours per manufacturing section, one row per
 * packet with a stage completed in a date range. Setup fills the filter drop-downs and caches the
 * visible sections and the template stages. Refresh reads those caches, so Setup must run first.
 * Refresh rebuilds a DataTable with an Est, Act and Var column for each section, rebuilds the two
 * stacked header rows, queries completed stages and work history in one round trip, and adds a
 * totals row. The selection, date and search handlers write the private filter fields and call
 * Refresh, gated by IsReady and _changing. Export saves the grid as an xlsx workbook and opens it,
 * and the remaining members serve the panel and dashboard interfaces.
 */
using Selnoto.Classes;
using Fluent;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PrivaTor.WidgetGroups;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Cells;
using Syncfusion.UI.Xaml.Grid.Converter;
using Syncfusion.XlsIO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataGrid = Syncfusion.UI.Xaml.Grid.SfDataGrid;
using RibbonButton = Fluent.Button;
using UserControl = System.Windows.Controls.UserControl;


namespace PrivaTor
{
    public partial class FactoryFloorAnalysis : UserControl, IPanel<ManufacturingPacket>, IDashboardWidget<Manufacturing, FactoryFloorAnalysisDashboardProperties>
    {
        /// <summary>
        /// Starts the range on the Monday of the current week and ends it today. It then swaps the
        /// grid's default stacked-header renderer for one that applies this control's own
        /// GroupHeaderStyle resource.
        /// </summary>
        public FactoryFloorAnalysis() :base()
        {
            _from = DateTime.Today.AddDays(0 - WeekDay(DateTime.Today));
            _to = DateTime.Today;
            InitializeComponent();
            dataGrid.CellRenderers.Remove("StackedHeader");
            dataGrid.CellRenderers.Add("StackedHeader", new GridCustomStackedRenderer(Resources));
        }

        /// <summary>
        /// Stays false by default and is never set in this class. Until a host sets it, the
        /// selection and date handlers store their values but do not refresh.
        /// </summary>
        public bool IsReady { get; set; } = false;

        public void CreateToolbarButtons(IPanelHost host)
        { }

        /// <summary>
        /// Set only while SetDates writes both pickers. Handlers that check it skip their own
        /// Refresh, so a preset range triggers one query instead of one per picker.
        /// </summary>
        private bool _changing = false;
        private DateTime _from;
        private DateTime _to;
        private string _search = "";
        /// <summary>
        /// CreateColumn adds an entry here for each generated column key, mapping it to the
        /// section's unstripped name.
        /// </summary>
        private readonly Dictionary<string, string> SectionDisplayNames = new Dictionary<string, string>() { { "Total", "Total" } };
        /// <summary>
        /// Holds non-hidden sections keyed by ID, loaded once in Setup. Refresh builds columns only
        /// from these, so stages in hidden sections add no cells.
        /// </summary>
        private Dictionary<Guid, ManufacturingSection> _sections;
        /// <summary>
        /// Maps each template ID to all of its stages, loaded unfiltered in Setup. Refresh reads
        /// each stage's Time to compute estimates.
        /// </summary>
        private Dictionary<Guid, List<ManufacturingTemplateStage>> _templateStages;
        private Guid _selectedFactory = Guid.Empty;
        private Guid _selectedEmployee = Guid.Empty;
        private Guid _selectedJob = Guid.Empty;
        private Guid _selectedTemplate = Guid.Empty;

        /// <summary>
        /// Each lookup dictionary starts with a Guid.Empty entry labelled as "all". The selection
        /// handlers treat Guid.Empty as "no filter". Sections are queried ordered by factory
        /// sequence and then section sequence, and are kept in _sections for Refresh.
        /// </summary>
        public void Setup()
        {
            FromDate.SelectedDate = _from;
            ToDate.SelectedDate = _to;

            // Employees
            Dictionary<Guid, string> employees = new Dictionary<Guid, string>() { { Guid.Empty, "All Employees" } };
            foreach (Employee e in Client.Query(
                LookupFactory.DefineFilter<Employee>(),
                Columns.None<Employee>().Add(x => x.ID).Add(x => x.Name),
                LookupFactory.DefineSort<Employee>()
                ).ToObjects<Employee>())
            {
                employees[e.ID] = e.Name;
            }
            Employees.ItemsSource = employees;
            
            // Jobs
            Dictionary<Guid, string> jobs = new Dictionary<Guid, string>() { { Guid.Empty, "All Jobs" } };
            foreach (Job j in Client.Query(
                LookupFactory.DefineFilter<Job>(),
                Columns.None<Job>().Add(x => x.ID).Add(x => x.JobNumber).Add(x => x.Name),
                LookupFactory.DefineSort<Job>()
                ).ToObjects<Job>())
            {
                jobs[j.ID] = j.JobNumber + " - " + j.Name;
            }
            Jobs.ItemsSource = jobs;

            // Sections
            _sections = Client.Query(
                     Filter<ManufacturingSection>.Where(x => x.Hidden).IsEqualTo(false),
                     Columns.None<ManufacturingSection>()
                         .Add(x => x.ID)
                         .Add(x => x.Name)
                         .Add(x => x.Factory.ID)
                         .Add(x => x.Factory.Name),
                     new SortOrder<ManufacturingSection>(x => x.Factory.Sequence).ThenBy(x => x.Sequence)
                 ).ToObjects<ManufacturingSection>().ToDictionary(x => x.ID, x => x);

            // Templates
            Dictionary<Guid, string> templates = new Dictionary<Guid, string>() { { Guid.Empty, "All Templates" } };
            // A null filter loads the stages of every template. Grouping by template ID lets the
            // template drop-down and Refresh share one lookup.
            _templateStages = Client.Query<ManufacturingTemplateStage>(null, Columns.None<ManufacturingTemplateStage>()
                .Add(x => x.Template.ID)
                .Add(x => x.Template.Code)
                .Add(x => x.Template.Name)
                .Add(x => x.Section.ID)
                .Add(x => x.Time)
            )
            .ToObjects<ManufacturingTemplateStage>()
            .GroupByDictionary(x => x.Template.ID);
            // The label comes from the first stage, because every stage in a group carries the
            // same template code and name.
            foreach ((Guid id, List<ManufacturingTemplateStage> stages) in _templateStages)
            {
                ManufacturingTemplateStage first = stages[0];
                templates[id] = first.Template.Code + " - " + first.Template.Name;
            }
            Templates.ItemsSource = templates;

            
            dataGrid.ScrollMode = ScrollMode.Async;
            
            // Each factory name gets an empty column list here. The first ReloadHeaders call
            // therefore creates factory headers with no child columns and no section headers until
            // Refresh runs.
            Dictionary<string, List<string>> columns = new Dictionary<string, List<string>>();
            Dictionary<Guid, string> factories = new Dictionary<Guid, string>() { { Guid.Empty, "All Factories" } };
            foreach (ManufacturingSection section in _sections.Values)
            {
                factories[section.Factory.ID] = section.Factory.Name;
                if (!columns.ContainsKey(section.Factory.Name))
                {
                    columns[section.Factory.Name] = new();
                }
            }
            Factories.ItemsSource = factories;

            ReloadHeaders(columns);
        }

        public void Shutdown(CancelEventArgs cancel)
        { }

        /// <summary>
        /// Rebuilds both the columns and the rows on every call, because the factory filter decides
        /// which section columns exist. The steps are: build the schema, then the headers, then
        /// bind the table, then query and fill the rows. Binding before the rows are added lets the
        /// grid auto-generate its columns from the schema.
        /// </summary>
        public void Refresh()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Template", typeof(string));
            table.Columns.Add("Job", typeof(string));
            table.Columns.Add("Setout", typeof(string));
            table.Columns.Add("Serial", typeof(string));
            table.Columns.Add("Description", typeof(string));
            table.Columns.Add("Qty", typeof(int));

            // Columns are grouped by factory name in section order. ReloadHeaders turns each group
            // into one top-level header.
            Dictionary<string, List<string>> columns = new Dictionary<string, List<string>>();
            foreach (ManufacturingSection section in _sections.Values)
            {
                if (_selectedFactory == Guid.Empty || section.Factory.ID == _selectedFactory)
                {
                    var sectionList = columns.GetValueOrAdd(section.Factory.Name);
                    CreateColumn(table, sectionList, section, "Est");
                    CreateColumn(table, sectionList, section, "Act");
                    CreateColumn(table, sectionList, section, "Var");
                }
            }

            // The headers must be rebuilt against the new column names before the table is bound,
            // since stacked columns refer to child columns by name.
            ReloadHeaders(columns);

            dataGrid.ItemsSource = table;

            Progress.Show("Retrieving Completed Work (0%) ...");
            table.Rows.Clear();
            // The upper bound is the day after _to, so stages completed at any time on the last
            // day are included. When _to lies on DateTime.MaxValue's date, adding a day would
            // throw an ArgumentOutOfRangeException, so MaxValue itself is used as the bound.
            Filter<ManufacturingPacketStage> packetStageFilter = Filter<ManufacturingPacketStage>.Where(x => x.Completed).IsGreaterThanOrEqualTo(_from).And(x => x.Completed)
                .IsLessThan(_to.Date < DateTime.MaxValue.Date ? _to.AddDays(1.0) : DateTime.MaxValue);
            if (_selectedJob != Guid.Empty)
            {
                packetStageFilter = packetStageFilter.And(x => x.Parent.Setout.Job.ID).IsEqualTo(_selectedJob);
            }
            if (_selectedTemplate != Guid.Empty)
            {
                packetStageFilter = packetStageFilter.And(x => x.Parent.ManufacturingTemplate.ID).IsEqualTo(_selectedTemplate);
            }
            // Applies the free-text search across the template code, job number, setout number,
            // serial and title of the stage's parent packet.
            packetStageFilter = packetStageFilter.TextSearch(_search, x => x.Parent.ManufacturingTemplate.Code, x => x.Parent.Setout.Job.JobNumber,
                x => x.Parent.Setout.Number, x => x.Parent.Serial, x => x.Parent.Title);

            Progress.SetMessage("Retrieving History (10%) ...");
            // The history is limited to packets that have a matching completed stage. The actual
            // hours therefore follow the same job, template, date and search filters as the rows.
            Filter<ManufacturingHistory> historyFilter = Filter<ManufacturingHistory>.Where(x => x.Employee).LinkValid(_selectedEmployee);
            if (_selectedJob != Guid.Empty)
            {
                historyFilter = historyFilter.And(x => x.Packet.Setout.Job.ID).IsEqualTo(_selectedJob);
            }

            historyFilter = historyFilter.And(x => x.Packet.ID).InQuery(packetStageFilter, x => x.Parent.ID);

            QueryMultipleResults results = Client.QueryMultiple(
                          new KeyedQueryDef<ManufacturingPacketStage>(packetStageFilter, Columns.None<ManufacturingPacketStage>()
                                  .Add(x => x.Parent.ID)
                                  .Add(x => x.Parent.ManufacturingTemplate.ID)
                                  .Add(x => x.Parent.ManufacturingTemplate.Code)
                                  .Add(x => x.Parent.Setout.Job.JobNumber)
                                  .Add(x => x.Parent.Setout.Number)
                                  .Add(x => x.Parent.Serial)
                                  .Add(x => x.Parent.Title)
                                  .Add(x => x.Parent.Quantity)
                  ),
                  new KeyedQueryDef<ManufacturingHistory>(historyFilter, Columns.None<ManufacturingHistory>()
                                  .Add(x => x.Packet.ID)
                                  .Add(x => x.Section.ID)
                                  .Add(x => x.WorkDuration)
                                  .Add(x => x.QADuration))
                 );
            Dictionary<Guid, List<ManufacturingPacketStage>> lookupPacket = results.Get<ManufacturingPacketStage>().ToObjects<ManufacturingPacketStage>().GroupByDictionary(x => x.Parent.ID);
            // Reads the raw rows by position, so indexes 0 to 3 must stay in the same order as the
            // Add calls on the history columns above. Grouping by packet and section lets each
            // template stage find its recorded time directly.
            var lookupHistory = results
                .Get<ManufacturingHistory>()
                .Rows
                .Select(x => new { PacketID = (Guid)x.Values[0], SectionID = (Guid)x.Values[1], WorkDuration = (TimeSpan)x.Values[2], QADuration = (TimeSpan)x.Values[3] })
                .GroupByDictionary(x => (x.PacketID, x.SectionID));
            Guid[] packetIDs = lookupPacket.Keys.ToArray();
            Dictionary<string, double> totalsRow = new Dictionary<string, double>();
            int qty = 0;
            for (int i = 0; i < packetIDs.Length; i++)
            {
                bool add = false;
                // The query phases report 0% and 10%, and the row loop spreads the remaining 80%
                // from 20% onwards. For example, i = 5 of 10 packets shows 60.00%.
                Progress.SetMessage($"Calculating ({20 + ((float)i * 80 / packetIDs.Length):F2}%) ...");
                Guid packetID = packetIDs[i];
                // Packets grouped under an empty ID are skipped entirely.
                if (packetID != Guid.Empty)
                {
                    DataRow dr = table.NewRow();
                    // Every stage in the group shares the same parent packet, so the first one
                    // supplies the packet's descriptive fields.
                    ManufacturingPacketStage packetStage = lookupPacket[packetID].First();
                    dr["Template"] = packetStage.Parent.ManufacturingTemplate.Code;
                    dr["Job"] = packetStage.Parent.Setout.Job.JobNumber;
                    dr["Setout"] = packetStage.Parent.Setout.Number;
                    dr["Serial"] = packetStage.Parent.Serial;
                    dr["Description"] = packetStage.Parent.Title;
                    dr["Qty"] = packetStage.Parent.Quantity;
                    // A packet whose template has no stages falls back to an empty list. It gets
                    // no section cells and is never added.
                    foreach (ManufacturingTemplateStage templateStage in _templateStages.GetValueOrDefault(packetStage.Parent.ManufacturingTemplate.ID) ?? new List<ManufacturingTemplateStage>())
                    {
                        ManufacturingSection? section = _sections.GetValueOrDefault(templateStage.Section.ID);
                        if (section == null)
                        {
                            continue;
                        }
                        string bar = $"{section.Factory.Name}:{NotAlphaNumeric().Replace(section.Name, "")}:";
                        // The estimate scales the per-unit stage time by the packet quantity. For
                        // example, 1.5 hours × 4 gives 6 hours.
                        double time = templateStage.Time.TotalHours * packetStage.Parent.Quantity;
                        // Adds work and QA ticks across all history records for this packet and
                        // section, then converts the sum to hours. A missing group counts as 0.
                        double duration = new TimeSpan(lookupHistory.GetValueOrDefault((packetStage.Parent.ID, templateStage.Section.ID))?.Sum(x => x.WorkDuration.Ticks + x.QADuration.Ticks) ?? 0).TotalHours;
                        // Sections with no recorded time leave their cells empty and add nothing
                        // to the totals.
                        if (duration > 0)
                        {
                            // The column exists only for sections of the selected factory. Work in
                            // other factories still marks the row for adding but fills no cells. A
                            // variance of 7.5 actual − 6 estimated gives 1.5, and a negative value
                            // means less time was used than estimated.
                            if (table.Columns.Contains(bar + "Est"))
                            {
                                UpdateColumn(totalsRow, dr, bar + "Est", time);
                                UpdateColumn(totalsRow, dr, bar + "Act", duration);
                                UpdateColumn(totalsRow, dr, bar + "Var", duration - time);
                            }

                            add = true;
                        }
                    }

                    // Only packets with recorded time in at least one section become rows, and
                    // only their quantities count toward the totals row.
                    if (add)
                    {
                        qty += (int)dr["Qty"];
                        table.Rows.Add(dr);
                    }
                }
            }

            // Add the totals Row
            DataRow totalsRowData = table.NewRow();
            // The totals row holds the accumulated sums only for columns that received a value in
            // at least one row.
            totalsRowData["Template"] = "Totals";
            totalsRowData["qty"] = qty;
            foreach (string key in totalsRow.Keys)
            {
                totalsRowData[key] = totalsRow[key];
            }

            table.Rows.Add(totalsRowData);


            Progress.Close();
        }

        /// <summary>
        /// Row 1 gets one header per factory spanning all its columns. Row 2 groups each section's
        /// Est, Act and Var under the section's stripped name. Both rows are cleared and rebuilt on
        /// each call.
        /// </summary>
        private void ReloadHeaders(Dictionary<string, List<string>> columns)
        {
            dataGrid.StackedHeaderRows.Clear();

            // Create stacked headers
            StackedHeaderRow row1 = new StackedHeaderRow();
            StackedHeaderRow row2 = new StackedHeaderRow();

            foreach ((string factoryName, List<string> sectionColumns) in columns)
            {

                row1.StackedColumns.Add(new StackedColumn
                {
                    ChildColumns = string.Join(",", sectionColumns),
                    HeaderText = factoryName,
                    MappingName = factoryName
                });

                Dictionary<string, List<string>> sectionColumnPhases = new Dictionary<string, List<string>>();
                
                foreach(string column in sectionColumns)
                {
                    // The stripped section name is the second part of the key. This holds only
                    // while the factory name contains no colon, because the stripped section part
                    // never has one.
                    string[] name = column.Split(':');
                    sectionColumnPhases.GetValueOrAdd(name[1]).Add(column);
                }

                foreach ((string sectionName, List<string> sectionSuffixes) in sectionColumnPhases)
                {
                    row2.StackedColumns.Add(new StackedColumn
                    {
                        ChildColumns = string.Join(",", sectionSuffixes),
                        HeaderText = sectionName,
                        MappingName = sectionName
                    });
                }
            }
            
            dataGrid.StackedHeaderRows.Add(row1);
            dataGrid.StackedHeaderRows.Add(row2);
        }

        /// <summary>
        /// The column key is "factory:section:subcolumn", with every non-alphanumeric character
        /// removed from the section name. Two sections in the same factory whose stripped names
        /// match would produce the same key.
        /// </summary>
        private void CreateColumn(DataTable data, List<string> columns, ManufacturingSection section, string subcolumn)
        {
            string factory = section.Factory.Name;
            string name = section.Name;
            string bar = $"{factory}:{NotAlphaNumeric().Replace(name, "")}:{subcolumn}";
            columns.Add(bar);
            // DataTable rejects a duplicate column name, so the duplicate key case above makes
            // this Add throw.
            data.Columns.Add(bar, typeof(double));
            SectionDisplayNames[bar] = name;
        }

        /// <summary>
        /// Writes one cell and adds the same value to that column's running total.
        /// </summary>
        private static void UpdateColumn(Dictionary<string, double> totals, DataRow row, string fieldname, double value)
        {
            row[fieldname] = value;

            // The first value seen for a field starts its total from zero.
            if (!totals.TryGetValue(fieldname, out var total))
            {
                total = 0;
                totals[fieldname] = total;
            }

            totals[fieldname] = total + value;
        }

        #region "Events"

        /// <summary>
        /// The handlers for employee, job, factory and template all follow one pattern. Each reads
        /// the selected key as a Guid, where Guid.Empty means all, and requeries only once IsReady
        /// is set and no SetDates call is in progress.
        /// </summary>
        private void Employees_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedEmployee = (Guid)Employees.SelectedValue;
            if (IsReady && !_changing)
            {
                Refresh();
            }
        }

        private void Jobs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedJob = (Guid)Jobs.SelectedValue;
            if (IsReady && !_changing)
            {
                Refresh();
            }
        }

        private void Factories_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _selectedFactory = (Guid)Factories.SelectedValue;
            if (IsReady && !_changing)
            {
                Refresh();
            }
        }

        private void Templates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedTemplate = (Guid)Templates.SelectedValue;
            if (IsReady && !_changing)
            {
                Refresh();
            }
        }

        /// <summary>
        /// The file name is built from the selected item labels and the picker dates. It is a
        /// relative path, so the workbook lands in the process's current directory.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            KeyValuePair<Guid, string> employee = (KeyValuePair<Guid, string>)Employees.SelectedItem;
            KeyValuePair<Guid, string> factory = (KeyValuePair<Guid, string>)Factories.SelectedItem;
            KeyValuePair<Guid, string> template = (KeyValuePair<Guid, string>)Templates.SelectedItem;

            string fileName = $"{employee.Value} - {factory.Value} - {template.Value} - {FromDate.SelectedDate:yyyy-MM-dd} - {ToDate.SelectedDate:yyyy-MM-dd}.xlsx";

            ExcelExportingOptions options = new ExcelExportingOptions();
            options.ExcelVersion = ExcelVersion.Excel2013;
            options.ExportStackedHeaders = true;

            // Exports the grid's current view, including the stacked factory and section headers.
            // The saved file is then opened with its shell-associated program.
            ExcelEngine engine = dataGrid.ExportToExcel(dataGrid.View, options);
            engine.Excel.Workbooks[0].SaveAs(fileName);
            Process.Start(new ProcessStartInfo(fileName) { Verb = "open", UseShellExecute = true });
        }

        /// <summary>
        /// Refreshes on Enter, or on any key once the box is blank. Clearing the search restores
        /// the unfiltered rows without pressing Enter. Unlike the other handlers, this one does not
        /// check IsReady.
        /// </summary>
        private void Search_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Search.Text) || e.Key == System.Windows.Input.Key.Enter)
            {
                _search = Search.Text;
                Refresh();
            }
        }

        /// <summary>
        /// Runs for each column the grid generates from the bound table. Every column is centred
        /// and has auto-sizing turned off. The five descriptive columns get fixed widths.
        /// </summary>
        private void DataGrid_AutoGeneratingColumn(object sender, AutoGeneratingColumnArgs e)
        {
            e.Column.TextAlignment = TextAlignment.Center;
            e.Column.HorizontalHeaderContentAlignment = HorizontalAlignment.Center;
            e.Column.ColumnSizer = GridLengthUnitType.None;
            if (((e.Column.ValueBinding as System.Windows.Data.Binding).Path.Path.Equals("Serial")))
            {
                e.Column.Width = 150;
                e.Column.HeaderStyle = Application.Current.Resources["TemplateHeaderStyle"] as Style;
            }
            else if ((e.Column.ValueBinding as System.Windows.Data.Binding).Path.Path.Equals("Job"))
            {
                e.Column.Width = 60;
                e.Column.HeaderStyle = Application.Current.Resources["TemplateHeaderStyle"] as Style;
            }
            else if ((e.Column.ValueBinding as System.Windows.Data.Binding).Path.Path.Equals("Setout"))
            {
                e.Column.Width = 120;
                e.Column.HeaderStyle = Application.Current.Resources["TemplateHeaderStyle"] as Style;
            }
            else if ((e.Column.ValueBinding as System.Windows.Data.Binding).Path.Path.Equals("Description"))
            {
                e.Column.Width = 350;
                e.Column.HeaderStyle = Application.Current.Resources["TemplateHeaderStyle"] as Style;
            }
            else if ((e.Column.ValueBinding as System.Windows.Data.Binding).Path.Path.Equals("Template"))
            {
                e.Column.Width = 80;
                e.Column.HeaderStyle = Application.Current.Resources["TemplateHeaderStyle"] as Style;
            }
            else
            {
                Style xStyle = new Style(typeof(GridCell));
                e.Column.CellStyle = xStyle;
                e.Column.Width = 50;
                e.Column.HeaderStyle = Application.Current.Resources["TemplateHeaderStyle"] as Style;
                // Section and Qty columns land here. Only the text after the last colon is shown,
                // so "Main:CutSaw:Est" displays "Est", while the stacked headers above supply the
                // factory and section.
                e.Column.HeaderText = e.Column.HeaderText.Split(':').Last();
            }
        }

        /// <summary>
        /// This returns the offset back to Monday. Monday through Saturday give 0 to 5, while
        /// Sunday gives 6, which reaches back to the Monday of the same week.
        /// </summary>
        private int WeekDay(DateTime date)
        {
            if (date.DayOfWeek == DayOfWeek.Sunday)
            {
                return 6;
            }
            // DayOfWeek numbers Sunday as 0, which is why Sunday is handled above. For example,
            // Wednesday (3) gives 2, and subtracting 2 days reaches Monday.
            return ((int)date.DayOfWeek) - 1;
        }

        /// <summary>
        /// Sets both dates as one change. Preset ranges lock the pickers and refresh once at the
        /// end.
        /// </summary>
        private void SetDates(DateTime from, DateTime to, bool enable)
        {
            // Guards against re-entry, because writing SelectedDate raises the picker change
            // events while the fields are still half updated.
            if (_changing)
                return;

            _changing = true;

            _from = from;
            FromDate.SelectedDate = _from;
            FromDate.IsEnabled = enable;

            _to = to;
            ToDate.SelectedDate = _to;
            ToDate.IsEnabled = enable;

            _changing = false;
            // A custom range only unlocks the pickers with their current dates. The next picker
            // change triggers Refresh.
            if (!enable)
            {
                Refresh();
            }
        }

        private void DateRange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsReady)
                return;

            // The presets all end today. Last Week is a rolling seven days including today, and
            // Last 30 Days (−29) covers 30 days inclusive. Last 12 Months starts a year ago plus
            // one day, so today's date last year is excluded.
            if (DateRange.SelectedIndex == 0) //This Week
                SetDates(DateTime.Today.AddDays(0 - WeekDay(DateTime.Today)), DateTime.Today, false);
            else if (DateRange.SelectedIndex == 1) //Last Week
                SetDates(DateTime.Today.AddDays(-6), DateTime.Today, false);
            else if (DateRange.SelectedIndex == 2) //Month to Date
                SetDates(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today, false);
            else if (DateRange.SelectedIndex == 3) //Last 30 Days
                SetDates(DateTime.Today.AddDays(-29), DateTime.Today, false);
            else if (DateRange.SelectedIndex == 4) //Year to Date
                SetDates(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today, false);
            else if (DateRange.SelectedIndex == 5) //Last 12 Months
                SetDates(DateTime.Today.AddYears(-1).AddDays(1), DateTime.Today, false);
            else if (DateRange.SelectedIndex == 6) // Custom
                SetDates(FromDate.SelectedDate ?? DateTime.MinValue, ToDate.SelectedDate ?? DateTime.MaxValue, true);
        }

        /// <summary>
        /// Drops the time of day. An empty picker means no lower bound.
        /// </summary>
        private void FromDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsReady && !_changing)
            {
                _from = FromDate.SelectedDate?.Date ?? DateTime.MinValue;
                Refresh();
            }
        }

        /// <summary>
        /// An empty picker means no upper bound. Refresh checks for DateTime.MaxValue so it does
        /// not add a day past it.
        /// </summary>
        private void ToDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsReady && !_changing)
            {
                _to = ToDate.SelectedDate?.Date ?? DateTime.MaxValue;
                Refresh();
            }
        }

        /// <summary>
        /// Source-generated pattern matching any character outside ASCII letters and digits.
        /// Replacing matches with "" turns "Cut &amp; Saw" into "CutSaw" and keeps colons out of
        /// the section part of a column key.
        /// </summary>
        [GeneratedRegex("[^a-zA-Z0-9]")]
        private static partial Regex NotAlphaNumeric();

        #endregion

        #region "Export"

        /// <summary>
        /// Registered in the constructor under the "StackedHeader" key, so every factory and
        /// section header cell uses it.
        /// </summary>
        class GridCustomStackedRenderer : GridStackedHeaderCellRenderer
        {
            private readonly ResourceDictionary _resources;

            internal GridCustomStackedRenderer(ResourceDictionary resources)
            {
                _resources = resources;
            }
            /// <summary>
            /// The style is assigned before the base initialization runs.
            /// </summary>
            public override void OnInitializeEditElement(DataColumnBase dataColumn, GridStackedHeaderCellControl uiElement, object dataContext)
            {
                uiElement.Style = _resources["GroupHeaderStyle"] as Style;
                base.OnInitializeEditElement(dataColumn, uiElement, dataContext);
            }
        }
        #endregion

        public string SectionName => "Factory Floor Analysis";
        public FactoryFloorAnalysisDashboardProperties Properties { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;
        public event LoadSettings<FactoryFloorAnalysisDashboardProperties>? LoadSettings;
        public event SaveSettings<FactoryFloorAnalysisDashboardProperties>? SaveSettings;

        /// <summary>
        /// Unless the selection is Selection.Selected, the model covers packets whose Approved
        /// value is not null. For Selection.Selected the filter is replaced by Filter.None.
        /// </summary>
        public DataModel? DataModel(Selection selection)
        {
            Filter<ManufacturingPacket> filter = Filter<ManufacturingPacket>.Where(x => x.Approved).IsNotEqualTo(null);
            if (selection == Selection.Selected)
            {
                filter = Filter.None<ManufacturingPacket>();
            }
            
            return new AutoDataModel<ManufacturingPacket>(filter);
        }

        /// <summary>
        /// Always returns an empty dictionary.
        /// </summary>
        public Dictionary<string, object[]> Selected()
        {
            Dictionary<string, object[]> result = new();

            return result;
        }
        public void Heartbeat(TimeSpan time)
        { }

    }
}
