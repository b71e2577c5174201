/*
 * Shows timesheets in a grid for a date range, with a notes grid and an assignments grid that
 * follow the single selected timesheet's employee and day. The constructor loads user and global
 * settings in the background. Setup then pushes the user settings into the filter controls,
 * applies the global page size and refreshes all three grids. Once IsReady is true, each filter
 * control change saves the user settings and refreshes the grids. The View combo box selects a
 * preset date range and locks the pickers, or unlocks them for a custom range.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;
using PrivaTor.Panels.Timesheets;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for TimesheetPanel.xaml
    /// </summary>
    public partial class TimesheetPanel : UserControl, IPanel<TimeSheet>
    {
        /// <summary>
        /// Per-user filter and layout state. The constructor's background load replaces it, and
        /// LoadSettings replaces it again.
        /// </summary>
        private TimeSheetSettings _settings = new TimeSheetSettings();
        
        /// <summary>
        /// Shared settings whose page size is applied on each reconfigure. The settings action
        /// edits this same instance in place before saving it.
        /// </summary>
        private TimesheetGlobalSettings _globalSettings = new TimesheetGlobalSettings();

        public TimesheetPanel()
        {
            // Both loads start on the thread pool before InitializeComponent, so they overlap with
            // building the XAML. Each lambda assigns its field as it returns, replacing the
            // default instance.
            var loadSettings =
                Task.Run(() => { return _settings = new UserConfiguration<TimeSheetSettings>().Load(); });

            var loadGlobals = 
                Task.Run(() => { return _globalSettings = new GlobalConfiguration<TimesheetGlobalSettings>().Load(); });
            
            InitializeComponent();
            
            // Blocks until both loads finish, so both fields hold loaded values before Setup can
            // run. If either load throws, WaitAll throws an AggregateException out of the
            // constructor.
            Task.WaitAll(new Task[] { loadSettings, loadGlobals });
        }
        
        public event DataModelUpdateEvent? OnUpdateDataModel;

        public bool IsReady { get; set; }
        public void Setup()
        {
            LoadSettings();

            // Reconfigure runs before the first refresh so that TimeSheets_OnReconfigure can apply
            // the global page size to it.
            TimeSheets.Reconfigure();
            
            TimeSheets.Refresh(true, false);
            Notes.Refresh(true);
            Assignments.Refresh(true);
        }

        private void TimeSheets_OnReconfigure(DynamicGridOptions options)
        {
            options.PageSize = _globalSettings.PageSize;
        }

        /// <summary>
        /// Returns the timesheet grid's selected rows under the entity name of TimeSheet.
        /// </summary>
        public Dictionary<string, object[]> Selected()
        {
            return new()
            {
                { CoreUtils.EntityName(typeof(TimeSheet)), TimeSheets.SelectedRows }
            };
        }
        public void Shutdown(CancelEventArgs cancel)
        {
        }


        public void CreateToolbarButtons(IPanelHost host)
        {
            HumanResourcesSetupActions.EmployeeActivities(host);
            HumanResourcesSetupActions.EmployeeRosters(host);
            
            host.CreateSetupSeparator();
            
            HumanResourcesSetupActions.EmployeeOvertimeRules(host);
            HumanResourcesSetupActions.EmployeeOvertime(host);
            HumanResourcesSetupActions.EmployeeStandardLeave(host);
            
            host.CreateSetupSeparator();
            
            host.CreateSetupAction(new PanelAction
            {
                Caption = "Timesheets Settings",
                ImageSource = Lucide.calendar_cog,
                OnExecute = (obj) =>
                {
                    // The grid edits the live _globalSettings object. The settings are saved,
                    // reapplied and refreshed only when the edit is confirmed.
                    var grid = new DynamicItemsListGrid<TimesheetGlobalSettings>();
                    if (grid.EditItems(new[] { _globalSettings }))
                    {
                        new GlobalConfiguration<TimesheetGlobalSettings>().Save(_globalSettings);
                        TimeSheets.Reconfigure();
                        Refresh();
                    }
                }
            });
            
            HumanResourcesSetupActions.AssignmentCostingSettings(host);
            
            host.CreatePanelAction(new()
            {
                Caption = "Process Leave",
                ImageSource = Lucide.plane_takeoff,
                OnExecute = ProcessLeave
            });

            // Passes lambdas rather than values, so the data model is built from the selection at
            // click time and the grid refreshes after posting.
            PostUtils.CreateToolbarButtons<TimeSheet>(host, () => DataModel(Selection.Selected) as IDataModel<TimeSheet>, () => TimeSheets.Refresh(false));
        }

        private void ProcessLeave(PanelAction obj)
        {
            // A cleared picker is taken as today, as in SaveSettings.
            TimeSheetLeaveProcessor window = new TimeSheetLeaveProcessor(StartPicker.SelectedDate ?? DateTime.Today, EndPicker.SelectedDate ?? DateTime.Today);
            // The grid is refreshed only when the dialog returns true; a cancelled or closed
            // dialog leaves it as is.
            if (window.ShowDialog() == true)
            {
                TimeSheets.Refresh(false);
            }
        }

        public string? SectionName => "Timesheets";

        /// <summary>
        /// Takes the IDs of the rows covered by the selection and builds a model filtered to those
        /// IDs.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            var ids = TimeSheets.ExtractValues(x => x.ID, selection).ToArray();

            return new BaseDataModel<TimeSheet>(FilterBuilder.InList(Filter<TimeSheet>.Where(x => x.ID), ids.ToArray()));
        }

        private void TimeSheets_OnSelectItem(object? sender, DynamicGridSelectionEventArgs e)
        {
            // With no row or several rows selected, Guid.Empty clears the employee filter on both
            // side grids instead of keeping the previous employee.
            if (e.Rows is null || e.Rows.Length != 1)
            {
                Notes.EmployeeID = Guid.Empty;
                Assignments.EmployeeID = Guid.Empty;
                Notes.Refresh();
                Assignments.Refresh();
            }
            else
            {
                // Assumes the row carries a loaded Employee. Date.Date strips the time, so the
                // side grids match the whole day.
                var timesheet = e.Rows[0].ToObject<TimeSheet>();
                Notes.EmployeeID = timesheet.Employee!.ID;
                Notes.Date = timesheet.Date.Date;
                Assignments.EmployeeID = timesheet.Employee!.ID;
                Assignments.Date = timesheet.Date.Date;
                Notes.Refresh();
                Assignments.Refresh();

            }
        }

        public void Refresh()
        {
            // An empty picker is treated as today.
            TimeSheets.StartDate = StartPicker.SelectedDate ?? DateTime.Today;
            if (FutureTimes.IsChecked == true) TimeSheets.EndDate = EndPicker.SelectedDate ?? DateTime.Today;
            else TimeSheets.EndDate = (EndPicker.SelectedDate ?? DateTime.Today) > DateTime.Today ? DateTime.Today : (EndPicker.SelectedDate ?? DateTime.Today);
            TimeSheets.Search = Search.Text;
            TimeSheets.ApprovedOnly = ApprovedTimes.IsChecked == true;
            TimeSheets.Refresh();

            Notes.Refresh();
            Assignments.Refresh();
        }

        public void Heartbeat(TimeSpan time)
        {

        }

        private void LoadSettings()
        {
            // Reads the user settings again, synchronously, replacing the ones loaded by the
            // constructor.
            _settings = new UserConfiguration<TimeSheetSettings>().Load();
            StartPicker.SelectedDate = _settings.StartDate;
            EndPicker.SelectedDate = _settings.EndDate;
            View.SelectedIndex = _settings.View;
            // Runs after View is set. For preset views it overwrites the saved start and end
            // dates, so those dates only survive for the custom view.
            UpdateStartFinishDates();
            FutureTimes.IsChecked = _settings.FutureTimes;
            ApprovedTimes.IsChecked = _settings.ApprovedOnly;
            SplitPanel.AnchorWidth = _settings.AnchorWidth;
            SplitPanel.View = BRIVOTO.Shared.WpfUtilities.ToSplitPanelView(_settings.ViewType);
        }

        private void SaveSettings()
        {
            // Skipped until IsReady is true, so control events raised while the settings are being
            // loaded cannot save half-applied control state.
            if (IsReady)
            {
                _settings.View = View.SelectedIndex;
                _settings.StartDate = StartPicker.SelectedDate.HasValue ? StartPicker.SelectedDate.Value : DateTime.Today;
                _settings.EndDate = EndPicker.SelectedDate.HasValue ? EndPicker.SelectedDate.Value : DateTime.Today;
                _settings.FutureTimes = FutureTimes.IsChecked == true;
                _settings.ApprovedOnly = ApprovedTimes.IsChecked == true;
                _settings.AnchorWidth = SplitPanel.AnchorWidth;
                _settings.ViewType = BRIVOTO.Shared.WpfUtilities.ToScreenViewType(SplitPanel.View);
                new UserConfiguration<TimeSheetSettings>().Save(_settings);
            }
        }

        private void UpdateStartEndPicker(DateTime start, DateTime end)
        {
            // Returns without changes if either picker has not been created yet.
            if (StartPicker is null || EndPicker is null) return;

            // The pickers are disabled before their dates are set, so SelectedDateChanged ignores
            // these changes. UpdateStartFinishDates then does a single save and refresh.
            StartPicker.IsEnabled = false;
            EndPicker.IsEnabled = false;

            StartPicker.SelectedDate = start;
            EndPicker.SelectedDate = end;
        }

        private void View_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStartFinishDates();
        }
        
        private void UpdateStartFinishDates()
        {
            // Index 0 is today, 1 is yesterday, 2 and 3 are this and last week, 4 and 5 are this
            // and last month, and 6 and 7 are this and last year.
            if (View.SelectedIndex == 0)
            {
                UpdateStartEndPicker(DateTime.Today, DateTime.Today);
            }
            else if (View.SelectedIndex == 1)
            {
                UpdateStartEndPicker(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1));
            }
            else if (View.SelectedIndex == 2)
            {
                // DayOfWeek counts Sunday as 0, so (day + 6) % 7 is the number of days since
                // Monday. A Sunday gives (0+6)%7 = 6 days back, and a Wednesday gives 2. Weeks run
                // Monday to Sunday.
                var monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
                UpdateStartEndPicker(monday, monday.AddDays(6));
            }
            else if (View.SelectedIndex == 3)
            {
                var monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
                // Last week runs from the previous Monday to the Sunday just before this week's
                // Monday.
                UpdateStartEndPicker(monday.AddDays(-7), monday.AddDays(-1));
            }
            else if (View.SelectedIndex == 4)
            {
                // The month ends on the day before the first of next month. For example, February
                // 2024 ends on the 29th.
                UpdateStartEndPicker(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).AddDays(-1));
            }
            else if (View.SelectedIndex == 5)
            {
                // Last month runs from the first of the previous month to the day before the first
                // of this month.
                UpdateStartEndPicker(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1));
            }
            else if (View.SelectedIndex == 6)
            {
                // Runs from 1 January to 31 December of the current year.
                UpdateStartEndPicker(new(DateTime.Today.Year, 1, 1), new DateTime(DateTime.Today.Year, 1, 1).AddYears(1).AddDays(-1));
            }
            else if (View.SelectedIndex == 7)
            {
                UpdateStartEndPicker(new DateTime(DateTime.Today.Year, 1, 1).AddYears(-1), new DateTime(DateTime.Today.Year, 1, 1).AddDays(-1));
            }
            else
            {
                // Any other index is the custom range. The pickers are unlocked and keep their
                // current dates.
                StartPicker.IsEnabled = true;
                EndPicker.IsEnabled = true;
            }

            // Before IsReady the preset dates are still written to the pickers, but nothing is
            // saved or refreshed.
            if (!IsReady) return;
            SaveSettings();
            Refresh();
        }
        
        private void SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only changes to the dates in the custom view trigger a save and refresh. In preset
            // views the pickers are disabled, and those changes come from code.
            if(StartPicker.IsEnabled == false || EndPicker.IsEnabled == false || !IsReady) return;
            SaveSettings();
            Refresh();
        }
        
        private void Search_KeyUp(object sender, KeyEventArgs e)
        {
            // Typing only updates the box. The search filter is applied when Enter is pressed.
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                Refresh();
            }
        }

        private void FutureTimes_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsReady) return;
            SaveSettings();
            Refresh();
        }

        private void ApprovedTimes_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsReady) return;
            SaveSettings();
            Refresh();
        }

        private void SplitPanel_OnChanged(object? sender, DynamicSplitPanelSettings e)
        {
            // Layout changes are saved without a refresh, and SaveSettings still ignores them
            // before IsReady is true.
            SaveSettings();
        }
    }
}
