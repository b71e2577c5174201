/*
 * Shows a stacked column chart of manufacturing hours per employee or section for a chosen day,
 * week, month or year, and can export the same figures to a spreadsheet. The nested
 * HistoryViewModel holds the period, grouping and search state. Its StaffGroup, ItemsGroup, View,
 * To and Search setters each re-query ManufacturingHistory through GetFilter and rebuild two
 * aggregates: per-name totals in Staff, and per-category lists in Items keyed by "colour|label".
 * The control's Refresh then draws one chart series per Items entry, so each UI handler first
 * changes the model and then calls Refresh. Setup must run before any handler or Refresh, because
 * it creates the model and binds it as DataContext.
 */
namespace PrivaTor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using ObmeLor.Core;
    using Syncfusion.XlsIO;
    using System.Diagnostics;
    using Microsoft.Win32;
    using System.ComponentModel;
    using ObmeLor.Wpf;
    using ObmeLor.Configuration;
    using Syncfusion.UI.Xaml.Charts;
    using Selnoto.Classes;
    using PRS.Shared;

    public partial class FactoryProductivityDashboard : UserControl, IPanel<ManufacturingHistory>, IDataModelSource,
        IDashboardWidget<WidgetGroups.Manufacturing, FactoryProductivityDashboardProperties>
    {
        /// <summary>
        /// Chooses how rows are bucketed on the x-axis: by employee name or by section name.
        /// </summary>
        public enum StaffGroup
        {
            Employee,
            Section
        }

        /// <summary>
        /// Length of the reporting period that ends at To; Forward and Back step by this same
        /// length.
        /// </summary>
        public enum HistoryView
        {
            Day,
            Week,
            Month,
            Year
        }

        /// <summary>
        /// Picks which packet field labels each stacked category: packet serial, setout number or
        /// job number. Rows without a packet link ignore it.
        /// </summary>
        public enum ItemsGroup
        {
            Packet,
            Setout,
            Job
        }

        public class HistoryViewModel
        {
            private StaffGroup _staffgroup;
            private HistoryView _view;
            /// <summary>
            /// Job grouping is the default until a selection changes it.
            /// </summary>
            private ItemsGroup _itemsgroup = ItemsGroup.Job;
            private string _search = "";
            /// <summary>
            /// MinValue marks "no date chosen yet"; the dashboard replaces it with today before
            /// using the model.
            /// </summary>
            private DateTime _to = DateTime.MinValue;

            public HistoryViewModel()
            {
                Staff = new();
                Items = new();
            }

            public StaffGroup StaffGroup
            {
                get => _staffgroup;
                set
                {
                    _staffgroup = value;
                    Refresh();
                }
            }

            /// <summary>
            /// One entry per distinct staff name, in the order first seen in the query rows, which
            /// are sorted by employee name.
            /// </summary>
            public List<History> Staff { get; }

            public ItemsGroup ItemsGroup
            {
                get => _itemsgroup;
                set
                {
                    _itemsgroup = value;
                    Refresh();
                }
            }

            /// <summary>
            /// Maps "colour|label" to one History per Staff entry, in Staff order; each key becomes
            /// one stacked series.
            /// </summary>
            public Dictionary<String, List<History>> Items { get; set; }

            public HistoryView View
            {
                get => _view;
                set
                {
                    _view = value;
                    Refresh();
                }
            }

            public DateTime To
            {
                // Returns only the date part, while the setter stores the value as given and
                // GetFilter uses that stored value.
                get => _to.Date;
                set
                {
                    _to = value;
                    Refresh();
                }
            }

            /// <summary>
            /// Display start of the period, inclusive of both ends. For example, a Week view gives
            /// To minus 6 days (seven days). A Month view with To on day 15 gives day 16 of the
            /// previous month. The Day view returns To itself.
            /// </summary>
            public DateTime From
            {
                get
                {
                    if (_view.Equals(HistoryView.Day))
                        return _to;
                    else if (_view.Equals(HistoryView.Week))
                        return _to.AddDays(-6);
                    else if (_view.Equals(HistoryView.Month))
                        return _to.AddMonths(-1).AddDays(1);
                    return _to.AddYears(-1).AddDays(1);
                }
            }

            public String Search
            {
                get => _search;
                set
                {
                    _search = value;
                    Refresh();
                }
            }

            /// <summary>
            /// AddMonths clamps to the target month's last day, so stepping a month from day 31 can
            /// land on day 30 or earlier. Stepping back again does not restore day 31.
            /// </summary>
            public void Forward()
            {
                if (_view.Equals(HistoryView.Day))
                    To = _to.AddDays(+1); // Move one day forward
                else if (_view.Equals(HistoryView.Week))
                    To = _to.AddDays(+7); // Move on week forward
                else if (_view.Equals(HistoryView.Month))
                    To = _to.AddMonths(+1); // Move one month forward
                else if (_view.Equals(HistoryView.Year))
                    To = _to.AddYears(+1); // Move one year forward
            }

            public void Back()
            {
                if (_view.Equals(HistoryView.Day))
                    To = _to.AddDays(-1); // Move one day back
                else if (_view.Equals(HistoryView.Week))
                    To = _to.AddDays(-7); // Move one week back
                else if (_view.Equals(HistoryView.Month))
                    To = _to.AddMonths(-1); // Move one month back
                else if (_view.Equals(HistoryView.Year))
                    To = _to.AddYears(-1); // Move one year back;
            }

            private void AddSearchCriteria(Filter<ManufacturingHistory> filter, string search, params Expression<Func<ManufacturingHistory, string>>[] expressions)
            {
                string[] terms = search.Trim().Split(' ');
                foreach (var term in terms)
                {
                    Filter<ManufacturingHistory> ors = null;
                    foreach (var expression in expressions)
                    {
                        ors = ors == null
                            ? Filter<ManufacturingHistory>.Where(expression).Contains(term)
                            : ors.Or(expression).Contains(term);
                    }
                    filter.Ands.Add(ors);
                }
            }

            /// <summary>
            /// Builds the query window: Date strictly after To minus one whole period and up to and
            /// including the stored To. A blank search adds no text criteria.
            /// </summary>
            public Filter<ManufacturingHistory> GetFilter()
            {
                // Determine from date based upon the view
                var from = _view.Equals(HistoryView.Day) ? _to.AddDays(-1)
                    : _view.Equals(HistoryView.Week) ? _to.AddDays(-7)
                    : _view.Equals(HistoryView.Month) ? _to.AddMonths(-1)
                    : _to.AddYears(-1);

                // Filter between dates
                var filter = Filter<ManufacturingHistory>.Where(x => x.Date).IsGreaterThan(from).And(x => x.Date).IsLessThanOrEqualTo(_to);

                // Search term is filled in? Filter the data
                if (!String.IsNullOrWhiteSpace(_search))
                    filter = filter.TextSearch(Search, x => x.Packet.Setout.Job.JobNumber, x => x.Packet.Setout.Job.Name, x => x.Packet.Setout.Number,
                        x => x.Packet.Setout.Description, x => x.Packet.Setout.Location, x => x.Packet.Serial, x => x.Packet.Location, 
                        x => x.Packet.Title, x => x.LostTime.Description);
                return filter;
            }

            /// <summary>
            /// Re-runs the server query and rebuilds Staff and then Items from the same rows. It
            /// fetches only the listed columns, so any new field read from a row must also be added
            /// here.
            /// </summary>
            private void Refresh()
            {
                var filter = GetFilter();
                var client = new ObmeLor.Clients.Client<ManufacturingHistory>();
                var data = client.Query(filter, Columns.None<ManufacturingHistory>().Add(x => x.ID).Add(x => x.Employee.Name).Add(x => x.Section.Name).Add(x => x.QADuration).Add(x => x.WorkDuration)
                    .Add(x => x.Packet.ID).Add(x => x.Packet.Setout.Job.Color).Add(x => x.Packet.Setout.Job.JobNumber).Add(x => x.Packet.Serial).Add(x => x.Packet.Setout.Number)
                    .Add(x => x.LostTime.ID).Add(x => x.LostTime.Description).Add(x => x.WorkCompleted), new SortOrder<ManufacturingHistory>(x => x.Employee.Name));

                // Staff is rebuilt from scratch on every refresh, so totals never accumulate
                // across periods.
                Staff.Clear();
                foreach(var row in data.Rows)
                {
                    // Grab the particular staff member
                    var staff = _staffgroup.Equals(StaffGroup.Employee) ? row.Get<ManufacturingHistory, string>(x => x.Employee.Name) : row.Get<ManufacturingHistory, string>(x => x.Section.Name);
                    // Uses an ordinal, case-sensitive match, so names differing only in case
                    // become separate bars. Rows with a null name all share one entry.
                    var member = Staff.FirstOrDefault(x => String.Equals(x.Name, staff));
                    if (member == null)
                    {
                        member = new History() { Name = staff };
                        Staff.Add(member);
                    }

                    // Determining what HistoryEntity type the values belong to
                    if (row.IsEntityLinkValid<ManufacturingHistory, ManufacturingPacketLink>(x => x.Packet))
                    {
                        member.Hours += row.Get<ManufacturingHistory, TimeSpan>(x => x.QADuration).TotalHours + row.Get<ManufacturingHistory, TimeSpan>(x => x.WorkDuration).TotalHours;
                    } 
                    else
                    {
                        member.LostTime += row.Get<ManufacturingHistory, TimeSpan>(x => x.QADuration).TotalHours + row.Get<ManufacturingHistory, TimeSpan>(x => x.WorkDuration).TotalHours;
                    }

                    // Wildcard as Workcount can be lost time
                    member.Packets += row.Get<ManufacturingHistory, int>(x => x.WorkCompleted);
                }

                // Second pass runs only after Staff is complete, so each new category list can be
                // pre-filled with every staff name.
                Items.Clear();
                foreach (var row in data.Rows)
                {
                    // Grab the particular staff member
                    var staff = _staffgroup.Equals(StaffGroup.Employee) ? row.Get<ManufacturingHistory, string>(x => x.Employee.Name) : row.Get<ManufacturingHistory, string>(x => x.Section.Name);
                    var color = "";
                    // Check if it's a history detail-job packet item
                    if (row.IsEntityLinkValid<ManufacturingHistory, ManufacturingPacketLink>(x => x.Packet))
                    {
                        // Key is the job colour, a bar, then the label chosen by ItemsGroup. For
                        // example, ItemsGroup.Job with job number J1 gives "<job colour>|J1".
                        color = row.Get<ManufacturingHistory, string>(x => x.Packet.Setout.Job.Color) + "|"  + (_itemsgroup.Equals(ItemsGroup.Packet) ? row.Get<ManufacturingHistory, string>(x => x.Packet.Serial) 
                            : _itemsgroup.Equals(ItemsGroup.Setout) ? row.Get<ManufacturingHistory, string>(x => x.Packet.Setout.Number) 
                            : row.Get<ManufacturingHistory, string>(x => x.Packet.Setout.Job.JobNumber));
                    }
                    // Check if it's a history detail - lost time item
                    else if (row.IsEntityLinkValid<ManufacturingHistory, ManufacturingLostTimeLink>(x => x.LostTime))
                    {
                        // Lost time rows share a fixed colour code and are split into categories
                        // by their description.
                        color = "#FF00FF00|" + row.Get<ManufacturingHistory, string>(x => x.LostTime.Description);
                    }
                    else
                    {
                        // Rows with neither a packet nor a lost time link fall into one
                        // fixed-colour "Lost Time" category.
                        color = "#FFFF0000|Lost Time";
                    }

                    // A new key gets a zero entry for every staff member, in Staff order. Every
                    // series then has the same x categories in the same order, which the stacked
                    // chart needs to line up.
                    if (!Items.TryGetValue(color, out var items))
                    {
                        items = new List<History>();
                        foreach (var member in Staff)
                        {
                            items.Add(new History() { Name = member.Name });
                        }
                        Items[color] = items;
                    }

                    // Always found, because Staff was built from these same rows with the same
                    // name selector.
                    var item = items.FirstOrDefault(x => String.Equals(x.Name, staff));
                    item.Packets += row.Get<ManufacturingHistory, int>(x => x.WorkCompleted);
                    // Unlike Staff, category hours include lost time rows, so the stacked bars add
                    // up to total recorded time.
                    item.Hours += row.Get<ManufacturingHistory, TimeSpan>(x => x.QADuration).TotalHours + row.Get<ManufacturingHistory, TimeSpan>(x => x.WorkDuration).TotalHours;
                }
            }
        }

        /// <summary>
        /// Aggregate for one name. Staff entries use Hours, LostTime and Packets; Items entries use
        /// only Hours and Packets.
        /// </summary>
        public class History
        {
            public String Name { get; set; }
            public int Packets { get; set; }
            public double Hours { get; set; }
            public double LostTime { get; set; }
        }

        private HistoryViewModel history;

        // Image sources for the back and next buttons
        private readonly ImageSource back = Lucide.chevron_left;
        private readonly ImageSource next = Lucide.chevron_right;

        public FactoryProductivityDashboard()
        {
            InitializeComponent();
            // Puts the chevron images into the previous and next buttons.
            PrevDay.Content = new Image() { Source = back };
            NextDay.Content = new Image() { Source = next};
        }

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {

        }

        public string SectionName => "Factory Productivity";

        public FactoryProductivityDashboardProperties Properties { get; set; }

        public event LoadSettings<FactoryProductivityDashboardProperties>? LoadSettings;

        public event SaveSettings<FactoryProductivityDashboardProperties>? SaveSettings;

        public DataModel DataModel(Selection selection)
        {
            // Hands the host the same filter the chart uses. Before Setup it returns a filter
            // matching nothing.
            if (history != null)
            {
                // Assigning To already triggers the model's query, so the default date is applied
                // before the filter is read.
                if(history.To == DateTime.MinValue)
                    history.To = DateTime.Today;
                return new AutoDataModel<ManufacturingHistory>(history.GetFilter());
            }
            return new AutoDataModel<ManufacturingHistory>(new Filter<ManufacturingHistory>().None());
         }

        public void Refresh()
        {
            // Assigning today here also re-queries the model, so Items is current before the
            // series are rebuilt.
            if (history.To == DateTime.MinValue)
                history.To = DateTime.Today;

            // The Day view shows one long date; other views show the From–To range in short form.
            CurrentDate.Text = history.View == HistoryView.Day ? string.Format("{0:ddd, dd MMMM yyyy}", history.To) : string.Format("{0:dd MMM yy} - {1:dd MMM yy}", history.From, history.To);

            Hours.Series.Clear();
            foreach (var data in history.Items)
            {
                // Every key contains a bar, so details[0] is the colour text and details[1] is the
                // legend label.
                var details = data.Key.Split('|');
                var items = data.Value;
                var series = new StackingColumnSeries() {
                    ShowTooltip = true,
                    TooltipTemplate = Hours.Resources["tooltipTemplate"] as DataTemplate,
                    ItemsSource = items,
                    XBindingPath = "Name",
                    YBindingPath = "Hours",
                    Label = details[1],
                };
                // If the colour text cannot be parsed, the error is logged and the series is drawn
                // transparent rather than failing the whole refresh.
                Color color = Colors.Transparent;
                try
                {
                    color = (Color) ColorConverter.ConvertFromString(details[0]);
                }
                catch(Exception ex)
                {
                    Logger.Send(LogType.Error, "", string.Format("*** Unknown Error: {0}\n{1}", ex.Message, ex.StackTrace));
                }
                series.Interior = new SolidColorBrush(color);

                series.Stroke = new SolidColorBrush(Colors.Black);
                series.StrokeThickness = 0.75;
                series.BorderBrush = new SolidColorBrush(Colors.Black);
                // No bottom border, so the stacked segments sit directly on one another.
                series.BorderThickness = new Thickness(0.75, 0.75, 0.75, 0.0);
                // Double-clicking a series flips the visibility of every other series. A second
                // double-click therefore restores them, unless the legend toggles changed some in
                // between.
                series.MouseDoubleClick += (object o, MouseButtonEventArgs e) =>
                {
                    // Display the selected item and hide the rest
                    foreach(var child in Hours.Series.Where(x => x != series))
                    {
                        child.Visibility = child.Visibility == Visibility.Collapsed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    }
                };

                Hours.Series.Add(series);
            }
        }

        /// <summary>
        /// No selection is exposed; callers always get an empty dictionary.
        /// </summary>
        public Dictionary<String, Object[]> Selected()
        {
            return new();
        }

        public void Setup()
        {
            // Must run before any handler, since Refresh and the click handlers use history
            // without a null check.
            history = new HistoryViewModel();
            DataContext = history;

            // Legend checkboxes let the user show or hide individual series.
            Hours.Legend = new ChartLegend()
            {
                LegendPosition = LegendPosition.Outside,
                DockPosition = ChartDock.Top,
                ItemsPanel = Hours.Resources["itemPanelTemplate"] as System.Windows.Controls.ItemsPanelTemplate,
                CheckBoxVisibility = System.Windows.Visibility.Visible,
                ToggleSeriesVisibility = true,
            };
        }

        public void Shutdown(CancelEventArgs cancel)
        {

        }

        public void Heartbeat(TimeSpan time)
        {

        }

        private void CurrentDate_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking the date label jumps back to a period ending today.
            history.To = DateTime.Today;
            Refresh();
        }

        private void PrevDay_Click(object sender, RoutedEventArgs e)
        {
            history.Back();
            Refresh();
        }

        private void NextDay_Click(object sender, RoutedEventArgs e)
        {
            history.Forward();
            Refresh();
        }

        private void ViewStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection events that arrive before Setup has created the model.
            if (history == null)
                return;

            // Index 0 is Day, 1 is Week, 2 is Month, and any other index is Year.
            history.View = ViewStyle.SelectedIndex == 0 ? HistoryView.Day : ViewStyle.SelectedIndex == 1 ? HistoryView.Week : ViewStyle.SelectedIndex == 2 ? HistoryView.Month : HistoryView.Year;
            Refresh();
        }

        private void StaffView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (history == null)
                return;

            history.StaffGroup = StaffView.SelectedIndex == 0 ? StaffGroup.Employee : StaffGroup.Section;
            Refresh();
        }

        private void ItemsView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (history == null)
                return;

            history.ItemsGroup = ItemsView.SelectedIndex == 0 ? ItemsGroup.Packet : ItemsView.SelectedIndex == 1 ? ItemsGroup.Setout : ItemsGroup.Job;
            Refresh();
        }

        private void Search_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The search is applied on Return, or as soon as the box is blank, so typing does not
            // query on every key. Clearing the box restores the unfiltered results immediately.
            if (String.IsNullOrWhiteSpace(Search.Text) || e.Key == Key.Return)
            {
                history.Search = Search.Text;
                Refresh();
            }
        } 

        /// <summary>
        /// Writes the Items table to a worksheet and saves it. Row 1 holds the raw "colour|label"
        /// keys from column 2 onward, and column 1 holds the names from row 2 down.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            ExcelEngine excelEngine = new ExcelEngine();
            IApplication application = excelEngine.Excel;

            IWorkbook workbook = application.Workbooks.Add();
            // Excel 2007 format matches the .xlsx extension offered by the save dialog.
            workbook.Version = ExcelVersion.Excel2007;

            IWorksheet worksheet = workbook.Worksheets[0];

            var columns = 2;
            // Each list holds one entry per staff member in Staff order, so the names rewritten in
            // column 1 line up across every category column.
            foreach (var items in history.Items.Keys)
            {
                worksheet.Range[1, columns].Text = items;
                var transposed = history.Items[items];
                var row = 2;
                foreach (var item in transposed)
                {
                    worksheet.Range[row, 1].Text = item.Name;
                    // Truncates rather than rounds to two decimals. For example, 2.567 becomes
                    // 256.7, truncates to 256, and is written as 2.56.
                    worksheet.Range[row, columns].Number = Math.Truncate(item.Hours * 100) / 100d;
                    row++;
                }
                columns++;
            }

            worksheet.UsedRange.AutofitColumns();

            // Adds padding after autofit so cells are not drawn flush against their text.
            foreach (IRange column in worksheet.UsedRange.Columns)
                column.ColumnWidth += 5;

            foreach (IRange row in worksheet.UsedRange.Rows)
            {
                row.RowHeight += 5;
                row.VerticalAlignment = ExcelVAlign.VAlignCenter;
            }

            var dialog = new SaveFileDialog();
            dialog.Filter = "Excel Files (*.xlsx)|*.xlsx";
            dialog.FileName = $"Factory KPI Screen.xlsx";
            // A cancelled or closed dialog returns false or null, and nothing is saved.
            if (dialog.ShowDialog() ?? false)
            {
                try
                {
                    workbook.SaveAs(dialog.FileName, ExcelSaveType.SaveAsXLS);
                    // Opens the saved file with its default application through the shell. Errors
                    // from saving or opening are reported in a message box.
                    Process.Start(new ProcessStartInfo(dialog.FileName)
                    {
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error saving spreadhseet!\n\n" + ex.Message);
                }
            }
        }
    }
}
