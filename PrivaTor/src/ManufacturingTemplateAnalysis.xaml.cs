/*
 * Shows, for each manufacturing template, the average hours per unit spent in each visible
 * manufacturing section. The data comes from completed, approved packets within a date range.
 * Setup must run first. It loads the sections and template stages, builds the DataTable with one
 * column per section, and groups those columns under factory stacked headers. Refresh then queries
 * templates, packets and paged history rows and fills one row per template. The date pickers,
 * range combo, active filter and search box update the shared fields _from, _to, _activeonly and
 * _search, and each then calls Refresh; _changing stops SetDates from setting off extra refreshes
 * through the pickers.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PrivaTor.WidgetGroups;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Cells;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for ManufacturingTemplateAnalysis.xaml
    /// </summary>
    public partial class ManufacturingTemplateAnalysis : UserControl, IPanel<ManufacturingTemplate>, IDashboardWidget<WidgetGroups.Manufacturing, ManufacturingTemplateAnalysisProperties>
    {
        /// <summary>
        /// When true, Refresh leaves out templates whose packets add up to no quantity in the
        /// range; ActiveItems index 1 sets it.
        /// </summary>
        private bool _activeonly;
        private string _search = "";
        /// <summary>
        /// Both dates are inclusive: Refresh asks for Completed &gt;= _from and &lt; _to plus one
        /// day, so all of the last day counts.
        /// </summary>
        private DateTime _from, _to;
        
        /// <summary>
        /// Built once by Setup and refilled by Refresh; Refresh clears its rows, so calling it
        /// before Setup would hit a null table.
        /// </summary>
        private DataTable data;
        /// <summary>
        /// Visible sections ordered by factory sequence, then section sequence; this order fixes
        /// both the column order and the order of values in each row.
        /// </summary>
        private ManufacturingSection[] sections;
        /// <summary>
        /// Stages keyed by template ID; a template with no entry uses no sections, so all its
        /// section cells stay blank.
        /// </summary>
        private Dictionary<Guid, ManufacturingTemplateStage[]> stages;
        private ManufacturingTemplate[] templates;
        
        /// <summary>
        /// Maps DataTable column names back to header text; DataGrid_AutoGeneratingColumn looks up
        /// every column except Code, Description and Qty here, which is why "Total" is preset.
        /// </summary>
        private readonly Dictionary<string, string> SectionDisplayNames = new Dictionary<string, string>()
        {
            {"Total", "Total"}
        };
        
        public ManufacturingTemplateAnalysis()
        {
            // The week starts on Monday: Wednesday gives 2, so the range begins two days back. On
            // Sunday WeekDay returns 6, so the start is six days earlier.
            _from = DateTime.Today.AddDays(0 - WeekDay(DateTime.Today));
            _to = DateTime.Today;
            _activeonly = true;
            
            InitializeComponent();
            
            // Replace the built-in StackedHeader renderer with a custom renderer, to control the style of the group header cell
            dataGrid.CellRenderers.Remove("StackedHeader");
            dataGrid.CellRenderers.Add("StackedHeader", new GridCustomStackedRenderer(this.Resources)); 
        }

        /// <summary>
        /// While false, the selection, date and range handlers return at once without refreshing.
        /// </summary>
        public bool IsReady { get; set; }
        public void CreateToolbarButtons(IPanelHost host)
        {            
        }

        public string SectionName => "Manufacturing Template Analysis";

        public ManufacturingTemplateAnalysisProperties Properties { get; set; }
        public event LoadSettings<ManufacturingTemplateAnalysisProperties> LoadSettings;
        public event SaveSettings<ManufacturingTemplateAnalysisProperties> SaveSettings;
        
        /// <summary>
        /// Ignores the selection and returns an AutoDataModel built with a null argument.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            return new AutoDataModel<ManufacturingTemplate>(null);
        }

        public void Refresh()
        {
            // All loading and row building runs inside a modal progress dialog; template codes are
            // reported as each row is built.
            Progress.ShowModal("Loading Data", progress =>
            {
                // Clears only the rows, so the columns built by Setup are kept and a refresh
                // replaces rows rather than appending.
                data.Rows.Clear();

                MultiQuery query = new MultiQuery();

                // Get templates
                query.Add(new Filter<ManufacturingTemplate>().All()
                    .TextSearch(_search, x => x.Code, x => x.Name),
                    Columns.None<ManufacturingTemplate>()
                        .Add(x => x.ID)
                        .Add(x => x.Name)
                        .Add(x => x.Code),
                    new SortOrder<ManufacturingTemplate>(x => x.Code));

                // Get packets
                query.Add(
                    Filter<ManufacturingPacket>.Where(x => x.Completed).IsGreaterThanOrEqualTo(_from)
                        .And(x => x.Completed).IsLessThan(_to.AddDays(1))
                        .And(x => x.Approved).IsNotEqualTo(null),
                    Columns.None<ManufacturingPacket>().Add(x => x.ID)
                        .Add(x => x.ManufacturingTemplate.ID)
                        .Add(x => x.Quantity),
                    null
                );

                // History is read in pages of 100000 rows; a page of exactly that size is taken to
                // mean more rows may follow.
                var limit = CoreRange.Database(100000); 

                // Get section access

                var historyQuery = new QueryDef<ManufacturingHistory>(
                    Filter<ManufacturingHistory>.Where(x => x.Packet.Completed).IsGreaterThanOrEqualTo(_from)
                        .And(x => x.Packet.Completed).IsLessThan(_to.AddDays(1)),
                    Columns.None<ManufacturingHistory>()
                        .Add(x => x.Packet.ID)
                        .Add(x => x.Section.ID)
                        .Add(x => x.QADuration)
                        .Add(x => x.WorkDuration),
                    null, limit);

                query.Add(historyQuery);

                query.Query();
                
                templates = query.Get<ManufacturingTemplate>().ToArray<ManufacturingTemplate>();
                var packets = query.Get<ManufacturingPacket>().ToArray<ManufacturingPacket>();
                
                var table = query.Get<ManufacturingHistory>();

                // _access holds only the latest page, while table gathers every page through
                // AddPage.
                var _access = table;

                // With 250000 history rows, the pages hold 100000, 100000 and 50000 rows, and the
                // loop stops after the third. A total that is an exact multiple of 100000 costs
                // one more query that returns no rows.
                while (_access.Rows.Count == limit.Limit)
                {
                    limit.Next();
                    
                    // Perform manual pagination and them stitch together the results
                    _access = Client.Query(historyQuery.Filter, historyQuery.Columns, historyQuery.SortOrder, limit);
                    
                    table.AddPage(_access);
                }
                
                // Values are read by position, in the order the history columns were added: packet
                // ID, section ID, QA duration, work duration. The entries are then grouped by
                // packet ID so each packet's history can be fetched with TryGetValue.
                var access = table.Rows.Select(x => new
                {
                    PacketID = (Guid)x.Values[0],
                    SectionID = (Guid)x.Values[1],
                    QADuration = (TimeSpan)x.Values[2],
                    WorkDuration = (TimeSpan)x.Values[3]
                }).GroupByDictionary(x => x.PacketID);
                
                foreach (var template in templates)
                {
                    progress.Report($"Processing {template.Code}: {template.Name}");

                    var sta = stages.GetValueOrDefault(template.ID);
                    
                    // Section IDs from the template's stages, kept only when they belong to a
                    // visible section, so every ID used below already has a key in totals.
                    var usedSections = (sta ?? Enumerable.Empty<ManufacturingTemplateStage>())
                        .Select(x => x.Section.ID)
                        .Where(x => sections.Any(y => x == y.ID))
                        .ToArray();
                    
                    var row = new List<object> ();
                    
                    row.Add(template.Code);
                    row.Add(template.Name);

                    // Time in ticks per section, set to zero for every visible section so the
                    // loops below can index it without checks.
                    var totals = new Dictionary<Guid, long>();

                    foreach (var section in sections)
                    {
                        totals[section.ID] = 0;
                    }
                    
                    // Adds up packet quantities rather than counting packets, so the averages
                    // below are per unit.
                    var nPackets = 0;
                    
                    foreach (var packet in packets.Where(p => p.ManufacturingTemplate.ID.Equals(template.ID)))
                    {
                        var qty = packet.Quantity;
                        // Packets with a quantity of zero or less add neither units nor time.
                        if (qty > 0)
                        {
                            nPackets += qty;
                            
                            if (access.TryGetValue(packet.ID, out var accessEntries))
                            {
                                foreach (var sectionID in usedSections)
                                {
                                    foreach (var accessEntry in accessEntries.Where(x => x.SectionID == sectionID))
                                    {
                                        // A section's time is QA duration plus work duration for
                                        // every history entry of that packet in that section.
                                        totals[sectionID] += (accessEntry.QADuration.Ticks + accessEntry.WorkDuration.Ticks);
                                    }
                                }
                            }
                        }
                    }

                    // A null Qty leaves the cell blank instead of showing zero.
                    if (nPackets > 0)
                        row.Add(nPackets);
                    else
                        row.Add(null);

                    long total = 0;

                    // Each section's ticks are divided by units with integer division, then turned
                    // into hours truncated to two decimals. For example, 5h20m over 2 units gives
                    // 2h40m, which is 2.666… hours and shows as 2.66.
                    foreach (var section in sections)
                    {
                        total += totals[section.ID];
                        if (nPackets > 0 && totals[section.ID] > 0)
                            row.Add(Math.Truncate(new TimeSpan(totals[section.ID] / nPackets).TotalHours * 100) / 100);
                        else
                            row.Add(null);
                    }

                    // The total is the sum over all sections, averaged and truncated the same way;
                    // it is blank when there are no units or no time.
                    if (nPackets > 0 && total > 0)
                    {
                        row.Add(Math.Truncate(new TimeSpan(total / nPackets).TotalHours * 100) / 100);
                    }
                    else
                        row.Add(null);

                    // Values were added as Code, Description, Qty, one value per section in
                    // sections order, then Total, which matches the column order built in Setup.
                    if (!_activeonly || (nPackets > 0))
                        data.Rows.Add(row.ToArray());
                }
            });
        }

        public Dictionary<string, object[]> Selected()
        {
            // Always returns an empty dictionary.
            return new Dictionary<string, object[]>();
        }

        public void Setup()
        {
            // The pickers start from the constructor's week-to-date range.
            FromDate.SelectedDate = _from;
            ToDate.SelectedDate = _to;
            
            // Setup scrolling on the detail grid
            dataGrid.ScrollMode = ScrollMode.LineByLine;

            // Only sections not marked hidden are loaded, in factory sequence, then section
            // sequence.
            sections = new Client<ManufacturingSection>().Load(
                FilterBuilder.IsEqualTo<ManufacturingSection, bool>(Filter<ManufacturingSection>.Where(x => x.Hidden), false),
                new SortOrder<ManufacturingSection>(x => x.Factory.Sequence)
                    .ThenBy(x => x.Sequence));

            
            // Loads every template stage with no filter and groups them by template ID.
            stages = new Client<ManufacturingTemplateStage>()
                .Load()
                .GroupBy(x => x.Template.ID)
                .ToDictionary(x => x.Key, x => x.ToArray());
            
            data = new DataTable();
            // Add fixed columns
            data.Columns.Add("Code", typeof(string));
            data.Columns.Add("Description", typeof(string));
            data.Columns.Add("Qty", typeof(int));
            
            // Add section columns
            var factories = new Dictionary<string, List<string>>();
            foreach (var section in sections)
            {
                // factories collects each factory's column names for its stacked header, in the
                // order the sections arrive.
                if (!factories.ContainsKey(section.Factory.Name))
                {
                    factories[section.Factory.Name] = new List<string>();
                }
                
                // For example, factory "Main" with section "QA / Pack" gives the column
                // "Main:QAPack"; the header shows the raw name.
                var columnName = $"{section.Factory.Name}:{Regex.Replace(section.Name, @"[^a-zA-Z0-9]", "")}";
                factories[section.Factory.Name].Add(columnName);

                // Section and Total columns are doubles, so Refresh can store truncated hours or
                // null.
                data.Columns.Add(columnName, typeof(double));
                SectionDisplayNames[columnName] = section.Name;
            }
            
            // Add totals column
            data.Columns.Add("Total", typeof(double));
            
            dataGrid.ItemsSource = data;

            // Setup the stacked header
            var stackedHeaderRow = new StackedHeaderRow();
            // The first group spans the three fixed columns; its child names must match the
            // DataTable column names exactly.
            stackedHeaderRow.StackedColumns.Add(new StackedColumn()
            {
                ChildColumns = "Code,Description,Qty",
                HeaderText = "Template Details",
                MappingName = "TemplateDetails"
            });
            
            // Add staged columns
            foreach (var factory in factories.Keys)
            {
                // One group per factory, spanning that factory's section columns joined by commas.
                stackedHeaderRow.StackedColumns.Add(new StackedColumn()
                {
                    ChildColumns = string.Join(",", factories[factory]),
                    HeaderText = factory,
                    MappingName = factory
                });
            }
            
            // The Total column gets its own group with an empty header.
            stackedHeaderRow.StackedColumns.Add(new StackedColumn()
            {
                ChildColumns = "Total",
                HeaderText = "",
                MappingName = "Total"
            });
            
            dataGrid.StackedHeaderRows.Add(stackedHeaderRow);
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        /// <summary>
        /// Replaces the stock stacked header renderer so that each group header cell takes the
        /// GroupHeaderStyle from the control's resources.
        /// </summary>
        private class GridCustomStackedRenderer : GridStackedHeaderCellRenderer
        {
            private readonly ResourceDictionary _resources;
            public GridCustomStackedRenderer(ResourceDictionary resources)
            {
                _resources = resources;
            }
            
            public override void OnInitializeEditElement(DataColumnBase dataColumn, GridStackedHeaderCellControl uiElement, object dataContext)
            {
                // The style is set before the base initialisation runs; a missing resource leaves
                // Style null.
                uiElement.Style = _resources["GroupHeaderStyle"] as Style;
                base.OnInitializeEditElement(dataColumn, uiElement, dataContext);
            }
        }
        
        /// <summary>
        /// Every column is centred and given a fixed width instead of being auto-sized. Section and
        /// Total columns get a width of 50, and their header text comes from SectionDisplayNames.
        /// </summary>
        private void DataGrid_AutoGeneratingColumn(object? sender, AutoGeneratingColumnArgs e)
        {
            e.Column.TextAlignment = TextAlignment.Center;
            e.Column.HorizontalHeaderContentAlignment = HorizontalAlignment.Center;
            e.Column.ColumnSizer = GridLengthUnitType.None;
            

            if (e.Column.ValueBinding is Binding binding)
            {
                if (binding.Path.Path.Equals("Code"))
                {
                    e.Column.Width = 100;
                    e.Column.HeaderStyle = Application.Current.Resources["TemplateHeaderStyle"] as Style;
                }
                else if (binding.Path.Path.Equals("Description"))
                {
                    e.Column.Width = 300;
                    e.Column.HeaderStyle = Application.Current.Resources["TemplateHeaderStyle"] as Style;
                }
                else if (binding.Path.Path.Equals("Qty"))
                {
                    e.Column.Width = 60;
                    e.Column.HeaderStyle = Application.Current.Resources["TemplateHeaderStyle"] as Style;
                }
                else
                {
                    e.Column.CellStyle = new Style(typeof(GridCell));
                    e.Column.Width = 50;
                    e.Column.HeaderStyle = Application.Current.Resources["TemplateHeaderStyle"] as Style;
                    e.Column.HeaderText = SectionDisplayNames[binding.Path.Path];
                }
            }
        }

        private void DataGrid_ContextMenuOpening(object? sender, ContextMenuEventArgs e)
        {
            
        }

        private void DataGrid_QueryRowHeight(object? sender, QueryRowHeightEventArgs e)
        {
            // Row index 1 is 150 pixels high; every other row is 30. Handled stops the grid from
            // sizing rows itself.
            e.Height = e.RowIndex == 1 ? 150 : 30;
            e.Handled = true;
        }

        /// <summary>
        /// Set only while SetDates writes the pickers, so their change handlers and ActiveItems
        /// return early.
        /// </summary>
        private bool _changing = false;
        
        private void ActiveItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsReady) return;
            if (_changing) return;
            // Index 1 means active templates only; any other index shows all templates.
            _activeonly = ActiveItems.SelectedIndex == 1;
            Refresh();
        }

        private void Search_KeyUp(object sender, KeyEventArgs e)
        {
            // Refreshes on Enter, or as soon as the box is empty or whitespace, so clearing the
            // search restores the full list without pressing Enter.
            if (string.IsNullOrWhiteSpace(Search.Text) || e.Key == Key.Enter)
            {
                _search = Search.Text;
                Refresh();
            }
        }
        
        private void Export_Click(object sender, RoutedEventArgs e)
        {
        }
        
        public event DataModelUpdateEvent? OnUpdateDataModel;
        
        private void SetDates(DateTime from, DateTime to, bool enable)
        {
            // The guard spans both picker updates so neither SelectedDateChanged handler refreshes
            // halfway through.
            if (_changing) return;
            _changing = true;

            _from = from;
            FromDate.SelectedDate = from;
            FromDate.IsEnabled = enable;
            
            _to = to;
            ToDate.SelectedDate = to;
            ToDate.IsEnabled = enable;

            _changing = false;

            // Preset ranges lock the pickers and refresh once here. A custom range only unlocks
            // them and waits for a picker change to refresh.
            if (!enable) Refresh();

        }

        private int WeekDay(DateTime date)
        {
            // DayOfWeek numbers Sunday as 0, so it is mapped to 6 separately. The other days shift
            // down by one, making Monday 0.
            if (date.DayOfWeek == DayOfWeek.Sunday) return 6;           
            return (int)date.DayOfWeek - 1;

        }

        private void DateRange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsReady) return;

            // Every preset ends today and includes it. Last 7 Days runs from today minus 6, giving
            // seven days. Last 12 Months runs from one year back plus a day, so on 15 March it
            // starts on 16 March of the year before.
            if (DateRange.SelectedIndex == 0)
            {
                // This week
                SetDates(DateTime.Today.AddDays(0 - WeekDay(DateTime.Today)), DateTime.Today, false);
            }
            else if (DateRange.SelectedIndex == 1)
            {
                // Last 7 Days
                SetDates(DateTime.Today.AddDays(-6), DateTime.Today, false);
            }
            else if (DateRange.SelectedIndex == 2)
            {
                // This Month
                SetDates(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today, false);
            }
            else if (DateRange.SelectedIndex == 3)
            {
                // Last 30 Days
                SetDates(DateTime.Today.AddDays(-29), DateTime.Today, false);
            }
            else if (DateRange.SelectedIndex == 4)
            {
                // This Year
                SetDates(new DateTime(DateTime.Today.Year, 1,1), DateTime.Today, false);
            }
            else if (DateRange.SelectedIndex == 5)
            {
                // Last 12 Months
                SetDates(DateTime.Today.AddYears(-1).AddDays(1), DateTime.Today, false);
            }
            else if (DateRange.SelectedIndex == 6)
            {
                // Other
                SetDates(FromDate.SelectedDate.Value, ToDate.SelectedDate.Value, true);
            }

        }

        private void FromDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsReady) return;
            if (_changing || FromDate.SelectedDate == null) return;
            // Time of day is dropped so the range stays on whole days.
            _from = FromDate.SelectedDate.Value.Date;
            Refresh();
        }

        private void ToDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsReady) return;
            if (_changing || ToDate.SelectedDate == null) return;
            _to = ToDate.SelectedDate.Value.Date;
            Refresh();
        }
    }
}
