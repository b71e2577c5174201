using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Helpers;
using Syncfusion.UI.Xaml.ScrollAxis;
using Syncfusion.Windows.Controls;
using Syncfusion.Windows.Tools.Controls;
using Brush = System.Windows.Media.Brush;
using Color = System.Drawing.Color;
using Colors = System.Windows.Media.Colors;
using FontStyle = System.Windows.FontStyle;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace PrivaTor
{
    public partial class EquipmentPlanner : UserControl
    {
        
        /// <summary>
        /// Key used with EventSuppressor; while a suppressor holding this value is alive,
        /// DateTimeChanged and JobFilter_OnSelectionChanged return at once.
        /// </summary>
        private enum Suppress
        {
            This,
        }

        /// <summary>
        /// Holds the job filter name, equipment settings and selection, time slots and work days.
        /// It stays null until DoLoadSettings runs unless the host assigns it, so the handlers that
        /// read it depend on Setup having been called first.
        /// </summary>
        public EquipmentPlannerProperties Properties { get; set; }

        /// <summary>
        /// Loading and saving go through host-supplied handlers; the control keeps no storage of
        /// its own for these properties.
        /// </summary>
        public event LoadSettings<EquipmentPlannerProperties> LoadSettings;
        public event SaveSettings<EquipmentPlannerProperties> SaveSettings;
        
        private void DoLoadSettings()
        {
            // With no handler attached, or a handler that returns null, default properties are
            // used.
            Properties = LoadSettings?.Invoke(this) ?? new EquipmentPlannerProperties();
            // Filter definitions come from the global configuration section "Job", the same
            // section JobFilterButton_Click saves back to.
            _jobfilters = new GlobalConfiguration<CoreFilterDefinitions>("Job").Load();
        }

        private void DoSaveSettings()
        {
            // Does nothing when no handler is attached.
            SaveSettings?.Invoke(this, Properties);
        }

        /// <summary>
        /// Equipment shown in the current grid, in column order. Refresh rebuilds it, and it is
        /// used to turn column GUIDs back into codes and to check the selected columns in
        /// AssignJobClick.
        /// </summary>
        private EquipmentResourceModel[] _equipment = Array.Empty<EquipmentResourceModel>();
        /// <summary>
        /// Jobs offered in the context menu when an empty cell is right-clicked; reloaded whenever
        /// the job filter changes.
        /// </summary>
        private JobModel[] _jobs = Array.Empty<JobModel>();

        private CoreFilterDefinitions _jobfilters = new CoreFilterDefinitions();
        
        public EquipmentPlanner()
        {
            // Suppression covers XAML initialisation, so handlers wired in markup for date and
            // filter changes don't call Refresh before Properties is loaded.
            using (new EventSuppressor(Suppress.This))
            {
                InitializeComponent();
            }
        }

        /// <summary>
        /// Finds the saved filter definition by name. A missing definition or a blank filter string
        /// gives an empty filter from LookupFactory; otherwise the stored serialized filter is
        /// deserialized.
        /// </summary>
        private Filter<Job> GetJobFilter()
        {
            var filter = _jobfilters.FirstOrDefault(x => string.Equals(x.Name, Properties.JobFilter));
            if (string.IsNullOrWhiteSpace(filter?.Filter))
            {
                return LookupFactory.DefineFilter<Job>();
            }
            else
            {
                return Serialization.Deserialize<Filter<Job>>(filter.Filter, false);
            }
        }

        
        /// <summary>
        /// Settings are loaded first because the selector setup, the job query and the filter
        /// selection all read Properties. The date pickers and the filter combo are set inside the
        /// suppression block, so their change handlers skip their work here. Setup itself never
        /// calls Refresh.
        /// </summary>
        public void Setup()
        {
            using (new EventSuppressor(Suppress.This))
            {
                DoLoadSettings();
                EquipmentSelector.Setup();
                EquipmentSelector.Settings = Properties.EquipmentSettings;
                EquipmentSelector.Selection = Properties.EquipmentSelection;
            
                // Default window runs from today to one year ahead. Refresh falls back to the same
                // values when a picker is empty.
                FromDate.DateTime = DateTime.Today;
                ToDate.DateTime = DateTime.Today.AddYears(1);

                var query = new MultiQuery();
                query.Add(GetJobFilter(), Model<JobModel, Job>.Columns, new SortOrder<Job>(x => x.JobNumber));
                query.Query();
                // Jobs are sorted by job number, which becomes the order of the context menu
                // items.
                _jobs = query.Get<Job>().Rows.Select(r => new JobModel(r)).ToArray();

                JobFilter.ItemsSource = _jobfilters;
                // If the saved name matches no definition, the selection becomes null.
                JobFilter.SelectedValue = _jobfilters.FirstOrDefault(x => string.Equals(x.Name, Properties.JobFilter));
            }
        }

        /// <summary>
        /// Empty body; the cancel argument is never set, so this control never blocks shutdown.
        /// </summary>
        public void Shutdown(CancelEventArgs cancel)
        {
        }

        /// <summary>
        /// Rebuilds the whole grid from scratch: the equipment, the bookings and every row and
        /// column.
        /// </summary>
        public void Refresh()
        {
            using (new WaitCursor())
            {
                _equipment = EquipmentSelector.GetEquipmentData<EquipmentResourceModel>(
                    (row, img, activities) => new EquipmentResourceModel(row, img, activities));
                
                var equipment = _equipment.Select(x => x.ID).ToArray();

                // Dates are cut to midnight so the day loop below and the date equality in
                // CheckAssignments compare whole days.
                var fromdate = FromDate.DateTime?.Date ?? DateTime.Today;
                var todate = ToDate.DateTime?.Date ?? DateTime.Today.AddYears(1);

                // Bookings for all shown equipment in the inclusive date range, sorted by
                // equipment, then date, then longest booked duration first. Because
                // CheckAssignments takes the first match, a slot touched by several bookings shows
                // the longest one.
                var query = new MultiQuery();
                query.Add(
                    FilterBuilder.InList(Filter<EquipmentAssignment>.Where(x => x.Equipment.ID), equipment)
                        .And(x => x.Date).IsGreaterThanOrEqualTo(fromdate)
                        .And(x => x.Date).IsLessThanOrEqualTo(todate),
                    Model<EquipmentAssignmentModel, EquipmentAssignment>.Columns,
                    new SortOrder<EquipmentAssignment>(x => x.Equipment.ID).ThenBy(x => x.Date).ThenBy(x => x.Booked.Duration, SortDirection.Descending),
                    null);
                query.Query();
                
                
                var assignments = query.Get<EquipmentAssignment>().Rows.Select(r => new EquipmentAssignmentModel(r)).ToArray();
                
                // Column order is Date, From, To, then one column per equipment named by its ID
                // string. That name becomes the binding path, which DataGrid_AutoGeneratingColumn,
                // GetSelectionData and the covered-range handler parse back into a Guid.
                var dt = new DataTable();    
                dt.Columns.Add("Date", typeof(DateTime));
                dt.Columns.Add("From", typeof(TimeSpan));
                dt.Columns.Add("To", typeof(TimeSpan));
                foreach (var member in _equipment)
                {
                    dt.Columns.Add(member.ID.ToString(), typeof(object));
                }
                // Days run inclusive, with one row per time slot. For example, 7 days with 2 slots
                // give 14 rows grouped by day in slot order; the day-merging arithmetic in
                // DataGrid_OnQueryCoveredRange relies on this grouping.
                for (var curdate = fromdate; curdate <= todate; curdate = curdate.AddDays(1))
                {
                    foreach (var slot in Properties.TimeSlots)
                    {
                        var row = new List<object>() { curdate, slot.From, slot.To };
                        foreach (var member in _equipment)
                        {
                            // Every equipment cell gets a value object even without a booking, so
                            // it still carries its day colour.
                            var value = new EquipmentPlannerValue();
                            CheckAssignments(member, curdate, slot, assignments, value);
                            row.Add(value);
                        }
                        dt.Rows.Add(row.ToArray());
                    }
                }
                // Assigning ItemsSource makes the grid regenerate its columns through
                // DataGrid_AutoGeneratingColumn.
                dataGrid.ItemsSource = dt;
            }
        }

        /// <summary>
        /// Fills value in place; Refresh ignores the returned flag.
        /// </summary>
        private bool CheckAssignments(EquipmentResourceModel equipment, DateTime curdate, TimeSlot slot, EquipmentAssignmentModel[] assignments, EquipmentPlannerValue value)
        {
            // Overlap test: the booking starts before the slot ends and finishes after it starts.
            // For slot 08:00–12:00, a booking of 11:00–15:00 matches (11<12 and 15>8), but
            // 12:00–13:00 does not (12<12 is false), so bookings that only touch the slot edge are
            // excluded.
            var assignment = assignments.FirstOrDefault(x =>
                x.EquipmentID == equipment.ID &&
                x.Date == curdate.Date &&
                x.BookedStart < slot.To &&
                x.BookedFinish > slot.From);

            // Days listed in WorkDays get light yellow and other days light gray; a booking then
            // overrides either with light green.
            var weekendcolour = Properties.WorkDays.Contains(curdate.DayOfWeek)
                ? Color.LightYellow
                : Color.LightGray;
            value.Color = weekendcolour.ColorToString();
            if (assignment == null)
            {
                return false;
            }
            else
            {
                value.ID = assignment.ID;
                // An empty booking ID shows "XX"; otherwise the cell shows the job number, or an
                // empty string if that is null.
                value.Text = value.ID == Guid.Empty ? "XX" : assignment?.JobNumber ?? "";
                value.Color = Color.LightGreen.ColorToString();
                return true;
            }
        }

        /// <summary>
        /// When the value or its brush is null, this falls back to a semi-transparent light yellow
        /// brush.
        /// </summary>
        private class EquipmentResourcePlannerBackgroundConverter : AbstractConverter<EquipmentPlannerValue, Brush> 
        {
            public override Brush Convert(EquipmentPlannerValue value)
            {
                return value?.Background ?? new SolidColorBrush(Colors.LightYellow) { Opacity = 0.8 };
            }
        }
        
        /// <summary>
        /// When the value or its brush is null, this falls back to a semi-transparent dim gray
        /// brush.
        /// </summary>
        private class EquipmentResourcePlannerForegroundConverter : AbstractConverter<EquipmentPlannerValue, Brush> 
        {
            public override Brush Convert(EquipmentPlannerValue value)
            {
                return value?.Foreground ?? new SolidColorBrush(Colors.DimGray) { Opacity = 0.8 };
            }
        }
        
        /// <summary>
        /// Returns normal style whatever the value.
        /// </summary>
        private class EquipmentResourcePlannerFontStyleConverter : AbstractConverter<EquipmentPlannerValue, FontStyle> 
        {
            public override FontStyle Convert(EquipmentPlannerValue value)
            {
                return FontStyles.Normal;
            }
        }
        
        /// <summary>
        /// Returns normal weight whatever the value.
        /// </summary>
        private class EquipmentResourcePlannerFontWeightConverter : AbstractConverter<EquipmentPlannerValue, FontWeight> 
        {
            public override FontWeight Convert(EquipmentPlannerValue value)
            {
                return FontWeights.Normal;
            }
        }

        private class EquipmentResourcePlannerContentConverter : AbstractConverter<EquipmentPlannerValue, string> 
        {
            public override string Convert(EquipmentPlannerValue value)
            {
                return value?.Text;
            }
        }

        /// <summary>
        /// Inserts the format string into a composite format item. "dddd" gives the weekday name;
        /// "dd MMM yy" gives a two-digit day, abbreviated month and two-digit year.
        /// </summary>
        private class DateFormatConverter : AbstractConverter<DateTime, string>
        {
            public string Format { get; private set; }

            public DateFormatConverter(string format)
            {
                Format = format;
            }

            public override string Convert(DateTime value)
            {
                return string.Format("{0:" + Format + "}", value);
            }
        }

        /// <summary>
        /// Runs for each DataTable column whenever ItemsSource is assigned. It replaces Date with a
        /// two-label template column, shows From as the time column only when there are several
        /// slots, hides To, and turns each equipment column into a template column.
        /// </summary>
        private void DataGrid_AutoGeneratingColumn(object sender, AutoGeneratingColumnArgs e)
        {
            e.Column.TextAlignment = TextAlignment.Center;
            e.Column.HorizontalHeaderContentAlignment = HorizontalAlignment.Center; 
            e.Column.ColumnSizer = GridLengthUnitType.None;
            
            // The binding path is the DataTable column name set in Refresh.
            var binding = e.Column.ValueBinding as Binding;

            if (binding.Path.Path.Equals("Date"))
            {
                // When the grid's first column is already a template column, the generated Date
                // column is cancelled rather than added again.
                if (dataGrid.Columns.FirstOrDefault() is GridTemplateColumn)
                {
                    e.Cancel = true;
                    return;
                }
                
                var col = new GridTemplateColumn();
                col.CellTemplate = TemplateGenerator.CreateDataTemplate(() =>
                {
                    var panel = new StackPanel()
                    {
                        Orientation = Orientation.Vertical, 
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };
                    var _day = new Label() { HorizontalContentAlignment = HorizontalAlignment.Center };
                        _day.SetBinding(
                            ContentProperty, 
                            new Binding("Date") { Converter = new DateFormatConverter("dddd")});
                        
                    panel.Children.Add(_day);

                    var _date = new Label() { HorizontalContentAlignment = HorizontalAlignment.Center };
                        _date.SetBinding(
                            ContentProperty, 
                            new Binding("Date") { Converter = new DateFormatConverter("dd MMM yy")});
                        
                    panel.Children.Add(_date);
                
                    return panel;
                });
                col.Width = 70;
                col.HeaderStyle = Resources["DateHeaderStyle"] as Style;
                col.HeaderText = "Date";
                col.AllowFocus = false;
                e.Column = col;
                return;
            }

            if (binding.Path.Path.Equals("From"))
            {
                if (e.Column is GridTimeSpanColumn col)
                {
                    // With a single slot each row is a whole day, so a width of zero hides the
                    // time column.
                    col.Width = Properties.TimeSlots.Length > 1 ? 50 : 0;
                    col.HeaderText = "Time";
                    col.HeaderStyle = Resources["TimeHeaderStyle"] as Style;
                    col.Format = "hh:mm";
                    col.AllowFocus = false;
                    return;
                }
            }

            if (binding.Path.Path.Equals("To"))
            {
                // To is always hidden but stays in the table, because GetSelectionData reads it
                // from each row.
                e.Column.Width = 0;
                e.Column.HeaderStyle = Resources["TimeHeaderStyle"] as Style;
                e.Column.AllowFocus = false;
                return;
            }
            
            // Each equipment cell shows the value's text in the top star-sized row of a grid; the
            // auto-height second row is empty.
            var col2 = new GridTemplateColumn();
            col2.CellTemplate = TemplateGenerator.CreateDataTemplate(() =>
            {
                var grid = new Grid()
                {
                    VerticalAlignment = VerticalAlignment.Stretch, 
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                
                var projectNumber = new Label() { HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center};
                    projectNumber.SetValue(Grid.ColumnProperty, 0);
                    projectNumber.SetValue(Grid.RowProperty,0);
                    projectNumber.SetBinding(
                        ContentProperty,
                        new Binding(binding.Path.Path) { Converter = new EquipmentResourcePlannerContentConverter() });
                grid.Children.Add(projectNumber);

                return grid;
            });
            col2.Width = 80;
            col2.HeaderStyle = Resources["ContentHeaderStyle"] as Style;
            col2.AllowFocus = true;
            
            var cellStyle = new Style(typeof(GridCell));
            // The background and foreground setters bind to the same column path as the text, so
            // cell colours follow the value object.
            cellStyle.Setters.Add(new Setter(BackgroundProperty, new Binding(binding.Path.Path)
            { Converter = new EquipmentResourcePlannerBackgroundConverter() }));
            cellStyle.Setters.Add(new Setter(ForegroundProperty, new Binding(binding.Path.Path)
                { Converter = new EquipmentResourcePlannerForegroundConverter() }));
            col2.CellStyle = cellStyle;

            // When the path parses as a Guid of shown equipment the header is that equipment's
            // code; otherwise it is the raw path.
            col2.HeaderText = !Guid.TryParse(binding.Path.Path, out var id) ? 
                binding.Path.Path :
                _equipment.FirstOrDefault(x => Equals(x.ID, id))?.Code ?? binding.Path.Path;
            
            e.Column = col2;
        }

        /// <summary>
        /// True when at least one selected data cell holds a value with a non-empty ID, meaning the
        /// selection contains a booked cell.
        /// </summary>
        private bool HasData()
        {
            foreach (var cell in dataGrid.GetSelectedCells())
            {
                if (cell.IsDataRowCell)
                {
                    var v = dataGrid.View.GetPropertyAccessProvider().GetValue(cell.RowData, cell.Column.MappingName) as EquipmentPlannerValue;
                    if (v != null && v.ID != Guid.Empty)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same test for a single cell; header cells always give false.
        /// </summary>
        private bool HasData(GridCellInfo cell)
        {
            if (!cell.IsDataRowCell)
            {
                return false;
            }

            var v = dataGrid.View.GetPropertyAccessProvider()
                .GetValue(cell.RowData, cell.Column.MappingName) as EquipmentPlannerValue;
            return v != null && v.ID != Guid.Empty;
        }

        /// <summary>
        /// The menu is rebuilt on every opening. Clicks on the header row or the first column set
        /// Handled so no menu opens.
        /// </summary>
        private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var view = GridHelper.GetVisualContainer(dataGrid);
            var point = Mouse.GetPosition(view);
            var rowColumnIndex = view.PointToCellRowColumnIndex(point, false);
            if (rowColumnIndex.RowIndex < 1 || rowColumnIndex.ColumnIndex < 1)
            {
                e.Handled = true;
                return;
            }

            dataGrid.ContextMenu.Items.Clear();
            // empty looks only at the current cell, while hasdata looks at the whole selection. An
            // empty current cell offers the job list, a booked cell anywhere in the selection
            // offers Clear, and when both hold a separator goes between them.
            var empty = !HasData(dataGrid.CurrentCellInfo);
            var hasdata = HasData();
            if (empty)
            {
                foreach (var job in _jobs)
                {
                    var item = new MenuItem()
                    {
                        Header = job.Name,
                        Tag = job
                    };
                    item.Click+= AssignJobClick;
                    dataGrid.ContextMenu.Items.Add(item);
                }
            }

            if (hasdata && empty)
            {
                dataGrid.ContextMenu.Items.Add(new Separator());
            }

            if (hasdata)
            {
                var item = new MenuItem()
                {
                    Header = "Clear Assignments"
                };
                item.Click += ClearJobClick;
                dataGrid.ContextMenu.Items.Add(item);
            }
        }
        
        /// <summary>
        /// From the selection this collects the distinct equipment IDs of columns whose path parses
        /// as a Guid, the earliest row start (date plus From), the latest row end (date plus To),
        /// and every non-empty booking ID, which is not de-duplicated. For example, cells at Monday
        /// 08:00–12:00 and Tuesday 13:00–17:00 give from Monday 08:00 and to Tuesday 17:00. An
        /// empty selection leaves from at MaxValue and to at MinValue.
        /// </summary>
        private void GetSelectionData(out DateTime from, out DateTime to, out Guid[] employees, out Guid[] assignments)
        {
            List<Guid> _employees = new List<Guid>();
            List<Guid> _assignments = new List<Guid>();
            from = DateTime.MaxValue;
            to = DateTime.MinValue;
            foreach (var cell in dataGrid.GetSelectedCells())
            {
                var binding = (cell.Column.ValueBinding as Binding);
                if (Guid.TryParse(binding.Path.Path, out var emp))
                {
                    if (!_employees.Contains(emp))
                    {
                        _employees.Add(emp);
                    }
                }

                var view = cell.RowData as DataRowView;
                
                // Relies on Date, From and To being the first three table columns, as Refresh
                // builds them.
                var curdate = (DateTime)view.Row.ItemArray.First();
                var curtimefrom = (TimeSpan)view.Row.ItemArray.Skip(1).First();
                var curtimeto = (TimeSpan)view.Row.ItemArray.Skip(2).First();

                if (curdate.Add(curtimefrom) < from) 
                {
                    from = curdate.Add(curtimefrom);
                }
                if (curdate.Add(curtimeto) > to)
                {
                    to = curdate.Add(curtimeto);
                }
                
                var id = ((EquipmentPlannerValue)view.Row[binding.Path.Path]).ID;
                if (id != Guid.Empty)
                {
                    _assignments.Add(id);
                }
            }

            employees = _employees.ToArray(); 
            assignments = _assignments.ToArray();
        }
        
        /// <summary>
        /// Creates one booking per selected equipment per day in the span. With slots 08–12 and
        /// 13–17, from Monday 13:00 to Wednesday 12:00 gives Monday 13:00–17:00, Tuesday
        /// 08:00–17:00 and Wednesday 08:00–12:00. Inner days run from the first slot's start to the
        /// last slot's end, or from midnight to 23:59:59 when there are no slots.
        /// </summary>
        private void AssignJobClick(object sender, RoutedEventArgs e)
        {
            var job = (sender as MenuItem)?.Tag as JobModel;
            if (job == null)
            {
                return;
            }

            GetSelectionData(out var from, out var to, out var employees, out var assignments);

            var _assignments = new List<EquipmentAssignment>();
            
            foreach (var member in employees)
            {
                // Skips column IDs that are not in the equipment currently loaded.
                if (_equipment.FirstOrDefault(x => x.ID == member) == null)
                {
                    continue;
                }
                for (var curdate = from.Date; curdate <= to.Date; curdate = curdate.AddDays(1))
                {
                    var newassignment = new EquipmentAssignment
                    {
                        Date = curdate,
                        Booked =
                        {
                            Start = curdate == from.Date ? from.TimeOfDay : Properties.TimeSlots.FirstOrDefault()?.From ?? TimeSpan.Zero,
                            Finish = curdate == to.Date ? to.TimeOfDay : Properties.TimeSlots.LastOrDefault()?.To ?? TimeSpan.FromDays(1).Subtract(TimeSpan.FromSeconds(1))
                        },
                        Job = { ID = job.ID },
                        Equipment = { ID = member }
                    };
                    _assignments.Add(newassignment);
                }
            }

            // The bookings are saved in one batch and the grid is rebuilt to show them.
            if (_assignments.Any())
            {
                using (new WaitCursor())
                {
                    new Client<EquipmentAssignment>().Save(_assignments, "Assigned from Employee Resource Planner");
                    Refresh();
                }
            }
        }
        
        /// <summary>
        /// Asks for confirmation, then deletes every booking ID found in the selection and rebuilds
        /// the grid.
        /// </summary>
        private void ClearJobClick(object sender, RoutedEventArgs e)
        {
            GetSelectionData(out _, out _, out _, out var assignments);

            if (assignments.Any())
            {
                if (MessageBox.Show("Clear Assignments?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    using (new WaitCursor())
                    {
                        // Each object passed to Delete carries only the booking ID.
                        var _assignments = assignments.Select(x => new EquipmentAssignment()
                        {
                            ID = x
                        }).ToArray();
                        new Client<EquipmentAssignment>().Delete(_assignments, "Deleted from Employee Resource Planner");
                        Refresh();
                    }
                }
            }
            
        }

        
        /// <summary>
        /// Empty; the control does nothing on heartbeat.
        /// </summary>
        public void Heartbeat(TimeSpan time)
        {
        }

        /// <summary>
        /// A settings change is only saved; a selection change below is saved and also rebuilds the
        /// grid.
        /// </summary>
        private void _equipment_OnSettingsChanged(object sender, EquipmentSelectorSettingsChangedArgs args)
        {
            Properties.EquipmentSettings = args.Settings;
            DoSaveSettings();
        }

        private void _equipment_OnSelectionChanged(object sender, EquipmentSelectorSelectionChangedArgs args)
        {
            Properties.EquipmentSelection = args.Selection;
            DoSaveSettings();
            Refresh();
        }

        /// <summary>
        /// Date picker change handler; it rebuilds the grid unless suppression is active.
        /// </summary>
        private void DateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.This))
            {
                return;
            }

            Refresh();
        }

        private void JobFilter_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.This))
            {
                return;
            }

            // A null or unrecognised selection clears the filter name, so GetJobFilter then
            // returns the empty filter.
            if (JobFilter.SelectedValue is CoreFilterDefinition value)
            {
                Properties.JobFilter = value?.Name ?? "";
            }
            else
            {
                Properties.JobFilter = "";
            }
        
            using (new WaitCursor())
            {
                DoSaveSettings();
                // Only the job list is reloaded and the grid is not refreshed, because jobs only
                // feed the context menu.
                _jobs = new Client<Job>().Query(GetJobFilter(), Model<JobModel, Job>.Columns, new SortOrder<Job>(x => x.JobNumber))
                    .Rows.Select(r => new JobModel(r)).ToArray();
            }
        }

        private void JobFilterButton_Click(object sender, RoutedEventArgs e)
        {
            var editor = new DynamicGridFilterEditor(_jobfilters, typeof(Job));

            // On confirmation the definitions are saved to the "Job" configuration and the combo
            // is pointed at the saved filter name again.
            if (editor.ShowDialog() ?? false)
            {
                new GlobalConfiguration<CoreFilterDefinitions>("Job").Save(_jobfilters);

                JobFilter.SelectedValue = _jobfilters.FirstOrDefault(x => 
                    string.Equals(x.Name, Properties.JobFilter));
            }
        }

        /// <summary>
        /// Merges cells vertically. With one slot or on the header row nothing is merged and the
        /// event is left unhandled.
        /// </summary>
        private void DataGrid_OnQueryCoveredRange(object sender, GridQueryCoveredRangeEventArgs e)
        {
            if (Properties.TimeSlots.Length <= 1 || e.RowColumnIndex.RowIndex == 0)
            {
                return;
            }
            
            if (e.RowColumnIndex.ColumnIndex == 0)
            {
                // each day has spans at least 1, merge all day cells into one...
                var rowtop = ((e.RowColumnIndex.RowIndex - 1) / Properties.TimeSlots.Length) * Properties.TimeSlots.Length + 1;
                // Example with 3 slots: grid row 5 gives (5-1)/3 = 1, so rowtop is 4 and rowbot is
                // 6, making rows 4–6 one day block. Data starts at grid row 1 because row 0 is the
                // header.
                var rowbot = rowtop + Properties.TimeSlots.Length - 1;

                try
                {
                    // CoveredCellInfo takes left, right, top and bottom, so only column 0 is
                    // merged.
                    e.Range = new CoveredCellInfo(0, 0, rowtop, rowbot);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }
            }

            else if (e.Record is DataRowView view)
            {
                // Only equipment cells pass the type test below, and the index must stay within
                // the row's item array.
                if (e.RowColumnIndex.ColumnIndex > 1 && 
                    e.RowColumnIndex.ColumnIndex < view.Row.ItemArray.Length)
                {
                    if (view.Row.ItemArray[e.RowColumnIndex.ColumnIndex] is EquipmentPlannerValue record)
                    {
                        if (record.ID != Guid.Empty)
                        {
                            // Scans every row for cells in this column with the same booking ID
                            // and keeps the lowest and highest row index; +1 skips the header. For
                            // example, matches in data rows 3 and 4 give grid rows 4–5. Because
                            // only the extremes are kept, matching cells that are not adjacent are
                            // merged together with the rows between them.
                            int top = int.MaxValue;
                            int bottom = int.MinValue;
                            var views = view.DataView.OfType<DataRowView>().ToArray();
                            for (var i = 0; i < view.DataView.Count; i++)
                            {
                                if (view.DataView[i].Row.ItemArray[e.RowColumnIndex.ColumnIndex] is EquipmentPlannerValue tempRecord)
                                {
                                    if (tempRecord.ID == record.ID)
                                    {
                                        if (i < top)
                                        {
                                            top = i;
                                        }

                                        if (i > bottom)
                                        {
                                            bottom = i;
                                        }
                                    }
                                }
                            }
                            e.Range = new CoveredCellInfo(e.RowColumnIndex.ColumnIndex, e.RowColumnIndex.ColumnIndex, top + 1, bottom + 1);
                        }
                    }
                }
            }
            // Reached on every path past the first check, including when no range was set.
            e.Handled = true;
        }
    }
}
