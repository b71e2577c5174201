/*
 * Displays the shown employees as columns of a day or week scheduler, drawing their assignments,
 * leave, and roster or timesheet backgrounds. Most display options are dependency properties. Each
 * change callback copies the new value into Properties, raises SaveSettings, and then updates the
 * inner CalendarControl or calls Refresh, unless an EventSuppressor flag blocks that step. Setup
 * restores saved settings under suppression. Refresh queues one dispatcher load that queries data
 * for the shown employees and date range, then rebuilds the regions and appointments. Context
 * menus create, edit, copy, paste, fill and delete items through grid editors and Client.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Selnoto.Classes;
using ObmeLor.WPF;
using Colors = System.Windows.Media.Colors;
using Color = System.Windows.Media.Color;
using PrivaTor.Grids;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for Calendar.xaml
    /// </summary>
    public partial class Calendar : UserControl    
    {
        
        /// <summary>
        /// Defaults to 15 minutes. Its change callback writes straight to
        /// CalendarControl.RowInterval, which TimeInterval_Changed also sets, so whichever of the
        /// two changed last decides the row spacing. This value is neither stored in Properties nor
        /// saved.
        /// </summary>
        public static readonly DependencyProperty TimeSpacingProperty = DependencyProperty.Register(nameof(TimeSpacing),
            typeof(TimeSpan), typeof(Calendar),
            new UIPropertyMetadata(TimeSpan.FromMinutes(15), TimeSpacing_Changed));
        
        public TimeSpan TimeSpacing
        {
            get => (TimeSpan)GetValue(TimeSpacingProperty);
            set => SetValue(TimeSpacingProperty, value);
        }

        private static void TimeSpacing_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Calendar calendar) return;
            calendar.CalendarControl.RowInterval = calendar.TimeSpacing;
        }
        
        /// <summary>
        /// Converter for bindings that shows a date as its DayOfWeek enum name, so any date falling
        /// on a Tuesday becomes "Tuesday" whatever the culture.
        /// </summary>
        public static readonly IValueConverter DayOfWeekConverter =
            new FuncConverter<DateTime, string>(x => x.DayOfWeek.ToString(), null);

        /// <summary>
        /// Suppresses updates from the calendar
        /// </summary>
        private EventSuppressor? suppressor;

        public CalendarConfigurationEvent? ConfigurationChanged;

        /// <summary>
        /// Disables updates from the calendar
        /// </summary>
        public void DisableUpdate()
        {
            // The ??= keeps a single suppressor: calling DisableUpdate twice does not create a
            // second one, so one EnableUpdate call lifts both the Refresh and Settings
            // suppression.
            suppressor ??= new EventSuppressor(Suppress.Refresh, Suppress.Settings);
        }

        /// <summary>
        /// Enables updates from the calendar
        /// </summary>
        public void EnableUpdate()
        {
            // Disposing ends the Refresh and Settings suppression, and clearing the field lets a
            // later DisableUpdate create a fresh one. Calling this with no prior DisableUpdate
            // does nothing. No Refresh or save is issued here, so changes made while updates were
            // disabled stay unsaved and unloaded until something triggers them again.
            suppressor?.Dispose();
            suppressor = null;
        }

        /// <summary>
        /// Is the header visible or not? Header typically consists of the navigation buttons.
        /// </summary>
        public Visibility HeaderVisibility
        {
            get => (Visibility)GetValue(HeaderVisibilityProperty);
            set => SetValue(HeaderVisibilityProperty, value);
        }

        /// <summary>
        /// Dependency property for setting <see cref="HeaderVisibility"/>
        /// </summary>
        public static readonly DependencyProperty HeaderVisibilityProperty = DependencyProperty.Register(
            nameof(HeaderVisibility), typeof(Visibility), typeof(Calendar), new UIPropertyMetadata(Visibility.Collapsed));
        
        /// <summary>
        /// Maps the three visibility states onto the split panel. Visible shows the Combined view.
        /// Hidden shows only Master but still allows Combined. Disabled restricts the panel to
        /// Master alone. If the panel reports this change through _splitPanel_OnOnChanged, that
        /// handler maps it back to the same value, and WPF does not call this callback again for an
        /// unchanged value, so the round trip stops.
        /// </summary>
        private static void SettingsVisible_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Calendar calendar) return;
            var settings = (CalendarSettingsVisibility)e.NewValue;
            // Settings suppression is active during construction, Setup and DisableUpdate, so
            // values being restored are not copied back into Properties or saved again; the panel
            // below is still updated.
            if (EventSuppressor.IsSet(Suppress.Settings) is false)
            {
                calendar.Properties.SettingsVisible = settings;
                calendar.DoSaveSettings();
            }
            calendar._splitPanel.View =
                settings == CalendarSettingsVisibility.Visible 
                    ? DynamicSplitPanelView.Combined
                    : DynamicSplitPanelView.Master;
            calendar._splitPanel.AllowableViews =
                settings == CalendarSettingsVisibility.Disabled
                    ? DynamicSplitPanelView.Master
                    : DynamicSplitPanelView.Master | DynamicSplitPanelView.Combined;
        }

        /// <summary>
        /// Is the Settings Panel visible?
        /// </summary>
        public CalendarSettingsVisibility SettingsVisible
        {
            get => (CalendarSettingsVisibility)GetValue(SettingsVisibleProperty);
            set => SetValue(SettingsVisibleProperty, value);
        }

        /// <summary>
        /// Dependency property for setting <see cref="SettingsVisible"/>
        /// </summary>
        public static readonly DependencyProperty SettingsVisibleProperty = DependencyProperty.Register(
            nameof(SettingsVisible), typeof(CalendarSettingsVisibility), typeof(Calendar), new UIPropertyMetadata(CalendarSettingsVisibility.Disabled,SettingsVisible_Changed));
        
        /// <summary>
        /// Occurs when the loading of calendar settings is required
        /// </summary>
        public event LoadSettings<CalendarSettings>? LoadSettings;
        
        /// <summary>
        /// Occurs when the calendar settings should be saved
        /// </summary>
        public event SaveSettings<CalendarSettings>? SaveSettings;
        
        /// <summary>
        /// Gets or sets the current view
        /// </summary>
        public CalendarViewType CalendarView
        {
            get => (CalendarViewType)GetValue(CalendarViewProperty);
            set => SetValue(CalendarViewProperty, value);
        }
        
        /// <summary>
        /// Dependency property corresponding to <see cref="CalendarView"/>
        /// </summary>
        public static readonly DependencyProperty CalendarViewProperty = DependencyProperty.Register(
            nameof(CalendarView), typeof(CalendarViewType), typeof(Calendar), new UIPropertyMetadata(CalendarViewType.Day, CalendarView_Changed));

        /// <summary>
        /// Properties.CalendarView must be updated before Refresh, because StartDate and EndDate
        /// read the view type from Properties rather than from this dependency property. During
        /// Setup the two agree only because Properties was loaded before CalendarView was assigned.
        /// </summary>
        private static void CalendarView_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Calendar calendar) return;
            if (EventSuppressor.IsSet(Suppress.Settings) is false)
            {
                calendar.Properties.CalendarView = calendar.CalendarView;
                calendar.DoSaveSettings();
            }
            calendar.Refresh();
        }

        /// <summary>
        /// Gets or sets the current employees being shown. <see cref="Selnoto.Classes.EmployeeSelectorData">EmployeeSelectorData</see>
        /// is used to specify not only the employees, but also the roster phase and shift names, and whether or not to show
        /// employees in other rosters if those match the roster selector's filter.
        /// </summary>
        public EmployeeSelectorData EmployeeSelection
        {
            get => (EmployeeSelectorData)GetValue(EmployeeSelectionProperty);
            set => SetValue(EmployeeSelectionProperty, value);
        }
        
        /// <summary>
        /// Dependency property corresponding to <see cref="EmployeeSelection"/>
        /// </summary>
        public static readonly DependencyProperty EmployeeSelectionProperty = DependencyProperty.Register(
            nameof(EmployeeSelection), typeof(EmployeeSelectorData), typeof(Calendar), new UIPropertyMetadata(new EmployeeSelectorData(), EmployeeSelection_Changed));
        
        /// <summary>
        /// Order matters here. The selector receives the new selection first, then _employees is
        /// rebuilt from it, and only then are columns reloaded and data refreshed, since
        /// ReloadColumns and DoRefreshData both read _employees. Each employee row is converted
        /// with ToObject&lt;Employee&gt;.
        /// </summary>
        private static void EmployeeSelection_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Calendar calendar) return;
            if (EventSuppressor.IsSet(Suppress.Settings) is false)
            {
                calendar.Properties.EmployeeSelection = calendar.EmployeeSelection;
                calendar.DoSaveSettings();
            }
            calendar.EmployeeSelector.Selection = calendar.EmployeeSelection;
            calendar._employees = calendar.EmployeeSelector.GetEmployeeData<Employee>((row, rosters) => row.ToObject<Employee>());
            calendar.ReloadColumns();
            calendar.Refresh();
        }
        
        /// <summary>
        /// User changes in the selector are routed through the EmployeeSelection property so that
        /// its callback saves and reloads. During construction and Setup the Events suppression
        /// stops selector events raised by that programmatic work from feeding back.
        /// </summary>
        private void EmployeeSelector_OnSelectionChanged(object? sender, EmployeeSelectorSelectionChangedArgs args)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            EmployeeSelection = args.Selection;
        }

        /// <summary>
        /// Unlike a selection change, new selector settings are only saved and passed on to the
        /// selector; the employee list is not rebuilt and no data reload happens here.
        /// </summary>
        private static void EmployeeSettings_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Calendar calendar) return;
            if (EventSuppressor.IsSet(Suppress.Settings) is false)
            {
                calendar.Properties.EmployeeSelector = calendar.EmployeeSettings;
                calendar.DoSaveSettings();
            }
            calendar.EmployeeSelector.Settings = calendar.EmployeeSettings;
        }

        /// <summary>
        /// Gets and sets the employee selector settings. These control which employees appear in the Employee Selection list,
        /// and whether they are grouped by roster / shift
        /// </summary>
        public EmployeeSelectorSettings EmployeeSettings
        {
            get => (EmployeeSelectorSettings)GetValue(EmployeeSettingsProperty);
            set => SetValue(EmployeeSettingsProperty, value);
        }
        
        /// <summary>
        /// Dependency property corresponding to <see cref="EmployeeSettings"/>
        /// </summary>
        public static readonly DependencyProperty EmployeeSettingsProperty = DependencyProperty.Register(
            nameof(EmployeeSettings), typeof(EmployeeSelectorSettings), typeof(Calendar), new UIPropertyMetadata(new EmployeeSelectorSettings(), EmployeeSettings_Changed));

        private void EmployeeSelector_OnSettingsChanged(object? sender, EmployeeSelectorSettingsChangedArgs args)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            EmployeeSettings = args.Settings;
        }
        
        /// <summary>
        /// Gets or sets the Time Interval for the Scheduler Time Axis.
        /// </summary>
        public CalendarTimeInterval TimeInterval
        {
            get => (CalendarTimeInterval)GetValue(TimeIntervalProperty);
            set => SetValue(TimeIntervalProperty, value);
        }
        
        /// <summary>
        /// Dependency property corresponding to <see cref="TimeInterval"/>
        /// </summary>
        public static readonly DependencyProperty TimeIntervalProperty = DependencyProperty.Register(
            nameof(TimeInterval), typeof(CalendarTimeInterval), typeof(Calendar), 
            new PropertyMetadata(CalendarTimeInterval.FifteenMinutes, TimeInterval_Changed));
        
        /// <summary>
        /// SelectedIndex is set from the enum's integer value, so the IntervalSelector items must
        /// be listed in the same order as CalendarTimeInterval. If setting the index raises
        /// IntervalSelector_OnSelectionChanged, that handler casts back to the same value and
        /// nothing further changes.
        /// </summary>
        private static void TimeInterval_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Calendar calendar) return;
            if (EventSuppressor.IsSet(Suppress.Settings) is false)
            {
                calendar.Properties.TimeInterval = calendar.TimeInterval;
                calendar.DoSaveSettings();
            }
            calendar.IntervalSelector.SelectedIndex = (int)calendar.TimeInterval;
            calendar.CalendarControl.RowInterval = TimeIntervalToTimeSpan(calendar.TimeInterval);
        }

        /// <summary>
        /// Casts the combo box position straight to CalendarTimeInterval, relying on the same item
        /// order as the enum.
        /// </summary>
        private void IntervalSelector_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            TimeInterval = (CalendarTimeInterval)IntervalSelector.SelectedIndex;
        }

        /// <summary>
        /// Converts the interval choice into the row spacing used by CalendarControl. Six named
        /// values map to their minutes; any other value, whether a further enum member or an
        /// integer cast from the selector that matches none of them, falls through to one hour.
        /// </summary>
        private static TimeSpan TimeIntervalToTimeSpan(CalendarTimeInterval interval)
        {
            switch (interval)
            {
                case CalendarTimeInterval.FiveMinutes: return new TimeSpan(0, 5, 0);
                case CalendarTimeInterval.SixMinutes: return new TimeSpan(0, 6, 0);
                case CalendarTimeInterval.TenMinutes: return new TimeSpan(0, 10, 0);
                case CalendarTimeInterval.FifteenMinutes: return new TimeSpan(0, 15, 0);
                case CalendarTimeInterval.TwentyMinutes: return new TimeSpan(0, 20, 0);
                case CalendarTimeInterval.ThirtyMinutes: return new TimeSpan(0, 30, 0);
                default: return new TimeSpan(1, 0, 0);
            }
        }

        /// <summary>
        /// Anchor date for navigation. In Day view it is the day shown; in the week views it only
        /// picks which week is shown. The registered default is DateTime.Today read once, when the
        /// static fields of Calendar initialise, not when each control is created.
        /// </summary>
        public DateTime SelectedDate
        {
            get => (DateTime)GetValue(SelectedDateProperty);
            set => SetValue(SelectedDateProperty, value);
        }

        public static readonly DependencyProperty SelectedDateProperty = DependencyProperty.Register(nameof(SelectedDate),
            typeof(DateTime), typeof(Calendar), new UIPropertyMetadata(DateTime.Today, SelectedDate_Changed));

        /// <summary>
        /// Any date change reloads data for the new range. The date is also kept in Properties so
        /// Setup can restore it unless AlwaysStartOnToday is set.
        /// </summary>
        private static void SelectedDate_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Calendar calendar) return;
            if (EventSuppressor.IsSet(Suppress.Settings) is false)
            {
                calendar.Properties.Date = calendar.SelectedDate;
                calendar.DoSaveSettings();
            }
            calendar.Refresh();
        }

        /// <summary>
        /// First day of the visible range. Day view starts at SelectedDate itself, while WorkWeek
        /// and Week start at the week start that StartOfWeek returns for a Monday-based week. The
        /// null-conditional falls back to Day view if Properties has been set to null.
        /// </summary>
        public DateTime StartDate => (Properties?.CalendarView ?? CalendarViewType.Day) switch
        {
            CalendarViewType.Day => SelectedDate,
            _ => SelectedDate.StartOfWeek(DayOfWeek.Monday)
        };

        /// <summary>
        /// Exclusive end of the range: StartDate plus one day in Day view, five in WorkWeek and
        /// seven otherwise. The loaders walk dates with date &lt; EndDate, so a Week view starting
        /// on a Monday covers exactly seven days, Monday to Sunday.
        /// </summary>
        public DateTime EndDate => Properties.CalendarView switch
        {
            CalendarViewType.Day => StartDate.AddDays(1.0),
            CalendarViewType.WorkWeek => StartDate.AddDays(5.0),
            _ => StartDate.AddDays(7.0)
        };

        /// <summary>
        /// Clamps the start hour into 0..EndHour-1 so at least one hour stays visible. With EndHour
        /// 18, a request for 20 becomes 17 and -1 becomes 0. Only the value being set is coerced;
        /// nothing here calls CoerceValue, so changing EndHour later does not re-coerce StartHour.
        /// </summary>
        private static object? StartHour_Coerce(DependencyObject d, object baseValue)
        {
            if (d is not Calendar calendar || baseValue is not int value) return baseValue;
            return Math.Min(calendar.EndHour - 1, Math.Max(0, value));
        }
        
        public int StartHour
        {
            get => (int)GetValue(StartHourProperty);
            set => SetValue(StartHourProperty, value);
        }
        
        /// <summary>
        /// The registered range is 6 to 18, but the constructor replaces it with the full day, 0 to
        /// 24.
        /// </summary>
        public static readonly DependencyProperty StartHourProperty = DependencyProperty.Register(nameof(StartHour),
            typeof(int), typeof(Calendar), new UIPropertyMetadata(6, StartHour_Changed, StartHour_Coerce));

        /// <summary>
        /// Updates the StartTimeSelector text and the first visible hour of CalendarControl. No
        /// data reload is needed, because loads cover whole days whatever hours are shown.
        /// </summary>
        private static void StartHour_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Calendar calendar) return;
            if (EventSuppressor.IsSet(Suppress.Settings) is false)
            {
                calendar.Properties.StartHour = calendar.StartHour;
                calendar.DoSaveSettings();
            }
            
            calendar.StartTimeSelector.Text = FormatHour(calendar.StartHour);
            calendar.CalendarControl.StartHour = TimeSpan.FromHours(calendar.StartHour);
        }
        
        /// <summary>
        /// Steps one hour at a time. Coercion stops the value at 0 or at EndHour-1, so clicking at
        /// a limit leaves the value unchanged and no change callback runs.
        /// </summary>
        private void StartTimeSelector_Down_Click(object? sender, RoutedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            StartHour -= 1;
        }

        private void StartTimeSelector_Up_Click(object? sender, RoutedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            StartHour += 1;
        }

        public int EndHour
        {
            get => (int)GetValue(EndHourProperty);
            set => SetValue(EndHourProperty, value);
        }
        
        public static readonly DependencyProperty EndHourProperty = DependencyProperty.Register(nameof(EndHour),
            typeof(int), typeof(Calendar), new UIPropertyMetadata(18, EndHour_Changed, EndHour_Coerce));
      
        /// <summary>
        /// Clamps the end hour into StartHour+1..24. With StartHour 8, a request for 5 becomes 9
        /// and 30 becomes 24. Setup applies StartHour first: a saved range of 8 to 17 arrives as
        /// StartHour 8, allowed while EndHour is still 24, and then EndHour 17, allowed since it is
        /// at least 9.
        /// </summary>
        private static object? EndHour_Coerce(DependencyObject d, object baseValue)
        {
            if (d is not Calendar calendar || baseValue is not int value) return baseValue;
            return Math.Max(calendar.StartHour + 1, Math.Min(24, value));
        }

        /// <summary>
        /// Mirrors StartHour_Changed for the last visible hour; the full-day value 24 is labelled
        /// "Midnight" by FormatHour.
        /// </summary>
        private static void EndHour_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Calendar calendar) return;
            if (EventSuppressor.IsSet(Suppress.Settings) is false)
            {
                calendar.Properties.EndHour = calendar.EndHour;
                calendar.DoSaveSettings();
            }
            
            calendar.FinishTimeSelector.Text = FormatHour(calendar.EndHour);
            calendar.CalendarControl.EndHour = TimeSpan.FromHours(calendar.EndHour);
        }

        private void FinishTimeSelector_Down_Click(object? sender, RoutedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            EndHour -= 1;
        }

        private void FinishTimeSelector_Up_Click(object? sender, RoutedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            EndHour += 1;
        }

        /// <summary>
        /// Labels a whole hour for the selector text. Anything outside 1..23, including 0 and 24,
        /// gives "Midnight", and 12 gives "12:00 NN". Hours below 12 get AM, and hours above 12
        /// keep their 24-hour number with PM, so 9 gives "9:00 AM" and 15 gives "15:00 PM".
        /// </summary>
        private static string FormatHour(int hour)
        {
            if (hour > 0 && hour < 24)
                return hour < 12 ? $"{hour}:00 AM" : hour > 12 ? $"{hour}:00 PM" : "12:00 NN";
            return "Midnight";
        }

        public CalendarAssignmentType AssignmentType
        {
            get => (CalendarAssignmentType)GetValue(AssignmentTypeProperty);
            set => SetValue(AssignmentTypeProperty, value);
        }
        
        /// <summary>
        /// Chooses whether assignments are shown, filled and created using booked times, actual
        /// times, or the Automatic rule applied in GetActiveWindow and CreateAssignment.
        /// </summary>
        public static readonly DependencyProperty AssignmentTypeProperty = DependencyProperty.Register(nameof(AssignmentType),
            typeof(CalendarAssignmentType), typeof(Calendar), new UIPropertyMetadata(CalendarAssignmentType.Booked, AssignmentType_Changed));

        /// <summary>
        /// The selector index is kept in step with the enum's integer value. Refresh is needed
        /// because each AssignmentAppointment is built with the AssignmentType current at load
        /// time.
        /// </summary>
        private static void AssignmentType_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Calendar calendar) return;
            if (EventSuppressor.IsSet(Suppress.Settings) is false)
            {
                calendar.Properties.AssignmentType = calendar.AssignmentType;
                calendar.DoSaveSettings();
            }
            calendar.AssignmentTypeSelector.SelectedIndex = (int)calendar.AssignmentType;
            calendar.Refresh();
        }
        
        /// <summary>
        /// Casts the combo position to CalendarAssignmentType, so the items must follow the enum's
        /// order. The Selector suppression is held only while the property is set and its callback
        /// runs.
        /// </summary>
        private void AssignmentTypeSelector_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            using (new EventSuppressor(Suppress.Selector))
                AssignmentType = (CalendarAssignmentType)AssignmentTypeSelector.SelectedIndex;
        }

        public CalendarBackgroundType BackgroundType
        {
            get => (CalendarBackgroundType)GetValue(BackgroundTypeProperty);
            set => SetValue(BackgroundTypeProperty, value);
        }
        
        public static readonly DependencyProperty BackgroundTypeProperty = DependencyProperty.Register(nameof(BackgroundType),
            typeof(CalendarBackgroundType), typeof(Calendar), new UIPropertyMetadata(CalendarBackgroundType.Roster, BackgroundType_Changed));

        /// <summary>
        /// A reload is required because the background choice changes the query itself. Roster mode
        /// skips timesheets, while the other modes load them for LoadBackground, GetActiveWindow
        /// and GetFillBlock.
        /// </summary>
        private static void BackgroundType_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Calendar calendar) return;
            if (EventSuppressor.IsSet(Suppress.Settings) is false)
            {
                calendar.Properties.BackgroundType = calendar.BackgroundType;
                calendar.DoSaveSettings();
            }
            calendar.BackgroundTypeSelector.SelectedIndex = (int)calendar.BackgroundType;
            calendar.Refresh();
        }
        
        
        /// <summary>
        /// Same pattern as the assignment type selector: the list position maps to
        /// CalendarBackgroundType by integer value.
        /// </summary>
        private void BackgroundTypeSelector_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            using (new EventSuppressor(Suppress.Selector))
                BackgroundType = (CalendarBackgroundType)BackgroundTypeSelector.SelectedIndex;
        }

        /// <summary>
        /// Zoom is a percentage with no upper limit, but it never drops below 100, so zooming out
        /// at 100 leaves it unchanged. Non-double values pass through untouched.
        /// </summary>
        private static object? Zoom_Coerce(DependencyObject d, object baseValue)
        {
            if (baseValue is not double value) return baseValue;
            return Math.Max(value, 100);
        }
        
        public double Zoom
        {
            get => (double)GetValue(ZoomProperty);
            set => SetValue(ZoomProperty, value);
        }
        
        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(nameof(Zoom),
            typeof(double), typeof(Calendar), new UIPropertyMetadata(100.0, Zoom_Changed, Zoom_Coerce));

        /// <summary>
        /// The control takes a factor rather than a percentage, so a Zoom of 112.5 gives
        /// CalendarControl.Zoom 1.125, and the text shows the percentage with no decimals. Zoom is
        /// not written to Properties or saved by this callback.
        /// </summary>
        private static void Zoom_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Calendar calendar) return;
            calendar.CalendarControl.Zoom = calendar.Zoom / 100.0;
            calendar.ZoomSelector.Text = $"{calendar.Zoom:F0}%";
        }
        
        private void ZoomSelector_Down_Click(object? sender, RoutedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            ZoomOut();
        }

        private void ZoomSelector_Up_Click(object? sender, RoutedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            ZoomIn();
        }

        /// <summary>
        /// Each step multiplies by 1.125, giving 100, 112.5, 126.5625 and so on. ZoomOut divides by
        /// the same factor, so equal numbers of in and out steps return to the start, and coercion
        /// catches anything below 100.
        /// </summary>
        public void ZoomIn()
        {
            Zoom *= 1.125;
        }

        public void ZoomOut()
        {
            Zoom /= 1.125;
        }

        public void ResetZoom()
        {
            Zoom = 100.0;
        }
        
        /// <summary>
        /// Settings object loaded by Setup, updated field by field by the property callbacks and
        /// handed whole to SaveSettings. StartDate and EndDate also read the view type from it.
        /// </summary>
        public CalendarSettings Properties { get; set; } = new();
        
        /// <summary>
        /// Set by ReloadColumns; DoRefreshData calls ReloadColumns first if it has never run.
        /// </summary>
        private bool bColumnsLoaded;

        /// <summary>
        /// Starts true and is cleared at the end of each data load.
        /// </summary>
        private bool bFirst = true;

        #region Employee Retrieval

        /// <summary>
        /// Employees currently shown, one column each. Every loader and lookup below searches this
        /// array, so data for employees outside it is skipped. It starts empty, so a load before
        /// any selection produces nothing.
        /// </summary>
        private Employee[] _employees = Array.Empty<Employee>();
        /// <summary>
        /// Results of the last DoRefreshData query, replaced on each load. Assignments are a List
        /// because CreateAssignment and PasteAssignment append new ones without reloading.
        /// </summary>
        private StandardLeave[] _standardleaves = Array.Empty<StandardLeave>();
        private LeaveRequest[] _leaverequests = Array.Empty<LeaveRequest>();
        private TimeSheet[] _timesheets = Array.Empty<TimeSheet>();
        private List<Assignment> _assignments = new();

        /// <summary>
        /// One collection kept for the life of the control. Each load clears and refills it, and
        /// new assignments are added to it directly, so CalendarControl is always given this same
        /// ItemsSource instance.
        /// </summary>
        private ObservableCollection<ICalendarAppointment> _appointments = new();

        #endregion

        /// <summary>
        /// Occurs when the selected items changes. Passes the selected item in the form of a CalendarNode, which is a wrapper class around the
        /// actual item.
        /// </summary>
        public event CalendarDataEvent? SelectionChanged;

        /// <summary>
        /// Occurs when a new block is created from an empty space. CalendarDataEvent passes a reference to the created object.
        /// Use this event to store the object to the database.
        /// </summary>
        public event CalendarDataEvent? ItemCreated;

        /// <summary>
        /// Occurs when a Calendar Node was edited from the Context Menu. <see cref="CalendarDataEvent"/> passes a reference
        /// to the object that was edited.
        /// </summary>
        public event CalendarDataEvent? ItemChanged;

        /// <summary>
        /// Occurs when a new block is about to be edited.
        /// </summary>
        public event CalendarHandledEvent? ItemEditing;

        /// <summary>
        /// Occurs when the context menu is about to be opened, to allow for customisations to be added.
        /// </summary>
        public event CalendarDataMenuEvent? CustomiseContextMenu;

        /// <summary>
        /// Selects the employee in the currently visible employee selector
        /// </summary>
        /// <param name="employeeid"></param>
        public void SelectEmployee(Guid employeeid)
        {
            EmployeeSelector.SelectEmployee(employeeid);
        }
        
        /// <summary>
        /// Gets or sets the Ready state of the Calendar.
        /// </summary>
        public bool IsReady { get; set; }

        /// <summary>
        /// Flags passed to EventSuppressor and tested with its static IsSet. Events stops UI
        /// handlers from writing to properties, Settings stops property callbacks from updating
        /// Properties and saving, and Refresh stops data loads. Selector is held around the type
        /// selectors' property writes.
        /// </summary>
        private enum Suppress
        {
            Selector, Calendar, Events, Refresh, Settings
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Calendar()
        {
            // Every flag is suppressed while XAML loads and the initial hours are set, so control
            // events raised during initialisation neither save settings nor trigger a load.
            // StartHour is set first: 0 fits within 0..17 under the default EndHour of 18, and
            // then 24 fits within 1..24.
            using (EventSuppressor.All<Suppress>())
            {
                InitializeComponent();
                _splitPanel.DataContext = this;
                
                StartHour = 0;
                EndHour = 24;
            }

            // These delegates let CalendarControl ask this class for the roster or timesheet block
            // under a time when it needs fill bounds.
            CalendarControl.GetFillBlockStart = GetFillBlockStart;
            CalendarControl.GetFillBlockEnd = GetFillBlockEnd;
            
            // The TimeInterval callback never runs for the registered default, so the default
            // 15-minute spacing is pushed to the control here.
            CalendarControl.RowInterval = TimeIntervalToTimeSpan(TimeInterval);

            // The view selector displays the text of each pair and selects by its CalendarViewType
            // key.
            CalendarViewSelector.ItemsSource = new List<KeyValuePair<CalendarViewType, string>>()
            {
                new(CalendarViewType.Day, "Day"),
                new(CalendarViewType.WorkWeek, "Work Week"),
                new(CalendarViewType.Week, "Week")
            };
            CalendarViewSelector.DisplayMemberPath = "Value";
            CalendarViewSelector.SelectedValuePath = "Key";
        }

        /// <summary>
        /// Retrieves the settings for the Calendar from the database.
        /// </summary>
        public virtual void Setup()
        {
            // Settings, Refresh and Events are all suppressed while restoring. Each restored value
            // updates the controls without being saved again, without a load per property, and
            // without UI handlers feeding back. Setup itself loads no data; a later Refresh does
            // that. If no LoadSettings handler is attached, or it returns null, defaults are used.
            using (new EventSuppressor(Suppress.Settings, Suppress.Refresh, Suppress.Events))
            {
                Properties  = LoadSettings?.Invoke(this) ?? new CalendarSettings();
                SettingsVisible = Properties.SettingsVisible;
                // With AlwaysStartOnToday set, the saved date is ignored and the view opens on
                // today.
                SelectedDate = Properties.AlwaysStartOnToday ? DateTime.Today : Properties.Date;
                // The start hour is applied before the end hour so that, under the coercion rules,
                // any saved pair whose start is below its end is accepted unchanged.
                StartHour = Properties.StartHour;
                EndHour = Properties.EndHour;
                TimeInterval = Properties.TimeInterval;
                AssignmentType = Properties.AssignmentType;
                BackgroundType = Properties.BackgroundType;
                CalendarView = Properties.CalendarView;
                Zoom = Properties.Zoom;
                
                // The selector is set up before its settings and selection are applied, since
                // EmployeeSelection_Changed rebuilds _employees from the selector.
                EmployeeSelector.Setup();
                EmployeeSettings = Properties.EmployeeSelector;
                EmployeeSelection = Properties.EmployeeSelection;
                    
                AlwaysTodayBox.IsChecked = Properties.AlwaysStartOnToday;

                // Columns are reloaded explicitly because, if the restored selection equals the
                // current value, its change callback does not run.
                ReloadColumns();
            }
        }

        /// <summary>
        /// Executed when the Calendar is shutdown. Does nothing for the base class; override if required.
        /// </summary>
        /// <param name="cancel"></param>
        public virtual void Shutdown(CancelEventArgs cancel)
        {
        }

        /// <summary>
        /// Saves the Calendar settings to the database.
        /// </summary>
        private void DoSaveSettings()
        {
            // Passes the shared Properties object to any SaveSettings handlers. Each property
            // callback calls this right after updating one field, so handlers see one save per
            // change.
            SaveSettings?.Invoke(this, Properties);
        }

        /// <summary>
        /// Refreshes the Calendar data for the current date range.
        /// </summary>
        public virtual void Refresh()
        {
            RefreshData(StartDate, EndDate);
        }

        private bool _refreshing;

        /// <summary>
        /// Coalesces refresh requests. The first call queues DoRefreshData on the dispatcher and
        /// sets _refreshing, and further calls before it runs are dropped, so several property
        /// changes in one handler lead to a single query. The queued load uses the dates captured
        /// by the call that queued it.
        /// </summary>
        private void RefreshData(DateTime startDate, DateTime endDate)
        {
            if (EventSuppressor.IsSet(Suppress.Refresh)) return;
            if (!_refreshing)
            {
                _refreshing = true;
                Dispatcher.BeginInvoke(() =>
                {
                    DoRefreshData(startDate, endDate);
                });
            }
        }

        private void DoRefreshData(DateTime startDate, DateTime endDate)
        {
            // The flag is cleared before loading, so a refresh requested while this load runs
            // queues another pass instead of being dropped.
            _refreshing = false;
            using (new WaitCursor())
            {
                if (!bColumnsLoaded) ReloadColumns();

                var query = new MultiQuery();
                // All four queries go out together in one MultiQuery. The shown employee IDs limit
                // timesheets, assignments and leave requests to the visible columns; standard
                // leave is not filtered by employee.
                var ids = _employees.ToArray(x => x.ID);
                
                // Timesheets are fetched only when the background can show them. Those linked to a
                // leave request or a standard leave are excluded by requiring both IDs to be
                // empty.
                if (BackgroundType != CalendarBackgroundType.Roster)
                {
                    query.Add(Filter<TimeSheet>.Where(x => x.Employee.ID).InList(ids)
                            .And(x => x.Date).IsGreaterThanOrEqualTo(startDate)
                            .And(x => x.Date).IsLessThanOrEqualTo(endDate)
                            .And(x => x.LeaveRequest.ID).IsEqualTo(Guid.Empty)
                            .And(x => x.StandardLeave.ID).IsEqualTo(Guid.Empty),
                        Model<TimeSheetModel, TimeSheet>.Columns);
                }
                
                // Assignments are ordered by employee, then date, then longest booked duration
                // first, and that order carries into _assignments and the appointment list.
                query.Add(Filter<Assignment>.Where(x => x.Employee.ID).InList(ids)
                        .And(x => x.Date).IsGreaterThanOrEqualTo(startDate)
                        .And(x => x.Date).IsLessThanOrEqualTo(endDate),
                    Model<AssignmentModel, Assignment>.Columns,
                    new SortOrder<Assignment>(x => x.Employee.ID)
                        .ThenBy(x => x.Date)
                        .ThenBy(x => x.Booked.Duration, SortDirection.Descending));

                // A request overlaps the range when it starts on or before endDate and ends on or
                // after startDate. For example, a request from the 1st to the 10th overlaps a week
                // from the 8th to the 14th. Cancelled requests are left out, and only the listed
                // columns are loaded.
                query.Add(Filter<LeaveRequest>.Where(x => x.Status).IsNotEqualTo(LeaveRequestStatus.Cancelled)
                        .And(x => x.Employee.ID).InList(ids)
                        .And(x => x.From).IsLessThanOrEqualTo(endDate)
                        .And(x => x.To).IsGreaterThanOrEqualTo(startDate),
                    Columns.None<LeaveRequest>().Add(x => x.ID)
                        .Add(x => x.Employee.ID).Add(x => x.From).Add(x => x.FromTime)
                        .Add(x => x.To).Add(x => x.ToTime)
                        .Add(x => x.LeaveType.Description)
                        .Add(x => x.LeaveType.Color)
                        .Add(x => x.Status)
                        .Add(x => x.Notes));

                query.Add(Filter<StandardLeave>.Where(x => x.From).IsLessThanOrEqualTo(endDate)
                        .And(x => x.To).IsGreaterThanOrEqualTo(startDate),
                    Columns.None<StandardLeave>().Add(x => x.ID)
                        .Add(c => c.ID)
                        .Add(c => c.LeaveType.Description)
                        .Add(c => c.Name)
                        .Add(c => c.LeaveType.Color)
                        .Add(c => c.From)
                        .Add(c => c.FromTime)
                        .Add(c => c.To)
                        .Add(c => c.ToTime));


                // The query runs here, before any of the result sets below are read.
                query.Query();

                // In Roster mode no timesheet query was added, so the array is simply emptied.
                _timesheets = BackgroundType == CalendarBackgroundType.Roster
                    ? Array.Empty<TimeSheet>()
                    : query.Get<TimeSheet>().ToArray<TimeSheet>();
                _leaverequests = query.Get<LeaveRequest>().ToArray<LeaveRequest>();
                _assignments = query.Get<Assignment>().ToList<Assignment>();
                _standardleaves = query.Get<StandardLeave>().ToArray<StandardLeave>();
                
                // Background regions are rebuilt first. Then the appointment collection is cleared
                // and refilled with standard leave, leave requests and assignments, in that order.
                LoadBackground();
                _appointments.Clear();
                LoadStandardLeaves(_appointments);
                LoadLeaveRequests(_appointments);
                LoadAssignments(_appointments);

                try
                {
                    // The date list and the same appointment collection are handed to the control.
                    // Any exception from the control is logged, and the load still completes.
                    CalendarControl.Dates = CoreUtils.Range(startDate, endDate, x => x.AddDays(1), false);
                    CalendarControl.ItemsSource = _appointments;
                }
                catch (Exception e)
                {
                    Logger.Send(LogType.Error, "", $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
                }

                bFirst = false;
            }
        }

        #region Appointment Retrieval
        
        /// <summary>
        /// Returns null when the employee is not one of the loaded columns. Otherwise it resolves
        /// the roster entry in effect on the date from the selector's roster list and the
        /// employee's roster start.
        /// </summary>
        public EmployeeRosterItem? GetRoster(Guid employeeid, DateTime date)
        {
            var employee = _employees.FirstOrDefault(x => x.ID == employeeid);
            if (employee == null) return null;
            return RosterUtils.GetRoster(EmployeeSelector.GetRoster(employeeid), employee.RosterStart, date);
        }
        
        /// <summary>
        /// Widens the given start and finish times to cover an employee's assignments on the specified date, together with either
        /// the roster blocks or the timesheets for that date, depending on <see cref="BackgroundType"/>.
        /// Returns true if any assignments or timesheets were found.
        /// </summary>
        /// <param name="employeeid"></param>
        /// <param name="date"></param>
        /// <param name="start"></param>
        /// <param name="finish"></param>
        /// <returns></returns>
        public bool GetActiveWindow(Guid employeeid, DateTime date, ref TimeSpan start, ref TimeSpan finish)
        {
            // Suppose start 09:00 and finish 17:00 are passed in, with one Booked assignment from
            // 07:30 to 12:00. Start becomes 07:30 and finish stays 17:00. Roster blocks widen the
            // window but never set the result to true.
            var result = false;
            foreach (var assignment in _assignments.Where(a => a.Employee.ID == employeeid && a.Date == date))
            {
                result = true;
                // Any AssignmentType other than Booked or Actual uses Assignment.EffectiveTime to
                // choose between the actual and booked start. Its finish falls back to that
                // effective start plus the booked duration.
                var startvalue = AssignmentType switch
                {
                    CalendarAssignmentType.Booked => assignment.Booked.Start,
                    CalendarAssignmentType.Actual => assignment.Actual.Start,
                    _ => Assignment.EffectiveTime(assignment.Actual.Start, assignment.Booked.Start)
                };
                var finishvalue = AssignmentType switch
                {
                    CalendarAssignmentType.Booked => assignment.Booked.Finish,
                    CalendarAssignmentType.Actual => assignment.Actual.Finish,
                    _ => Assignment.EffectiveTime(assignment.Actual.Finish, Assignment.EffectiveTime(assignment.Actual.Start, assignment.Booked.Start).Add(assignment.Booked.Duration))
                };
                start = start > startvalue ? startvalue : start;
                finish = finish < finishvalue ? finishvalue : finish;
            }

            // Same Roster/Auto rule as LoadBackground and GetFillBlock: Auto uses the roster for
            // today and later, and timesheets for past dates.
            if (BackgroundType == CalendarBackgroundType.Roster ||
                (BackgroundType == CalendarBackgroundType.Auto && date >= DateTime.Today))
            {
                var emp = _employees.FirstOrDefault(x => x.ID == employeeid);
                if (emp != null)
                {
                    var roster = RosterUtils.GetRoster(EmployeeSelector.GetRoster(emp.ID), emp.RosterStart, date);
                    if (roster != null)
                    {
                        // Passing MinValue and MaxValue asks for every block of the roster entry
                        // on that date.
                        foreach (var block in RosterUtils.GetBlocks(roster, date, TimeSpan.MinValue, TimeSpan.MaxValue))
                        {
                            start = start > block.Start ? block.Start : start;
                            finish = finish < block.Finish ? block.Finish : finish;
                        }
                    }
                }
            }
            else
            {
                foreach (var timesheet in _timesheets.Where(t => t.Employee.ID == employeeid && t.Date == date))
                {
                    result = true;
                    // Approved times are used instead of the recorded ones once the timesheet has
                    // a non-empty Approved value.
                    var startvalue = !CoreUtils.IsEmpty(timesheet.Approved) ? timesheet.ApprovedStart : timesheet.Start;
                    var finishvalue = !CoreUtils.IsEmpty(timesheet.Approved)
                        ? timesheet.ApprovedFinish
                        : timesheet.Finish;

                    start = start > startvalue ? startvalue : start;
                    finish = finish < finishvalue ? finishvalue : finish;
                }
            }

            return result;
        }
        
        /// <summary>
        /// Searches only the assignments from the last load, plus any created or pasted since.
        /// </summary>
        public Assignment[] GetAssignments(Guid employeeid, DateTime date)
        {
            return _assignments.Where(a => a.Employee.ID == employeeid && a.Date == date).ToArray();
        }

        /// <summary>
        /// Builds regions for each shown employee and each day from StartDate up to, but not
        /// including, EndDate. Roster blocks get a yellow brush from ToBrush(0.3); timesheets get
        /// light green when approved and light salmon otherwise, both from ToBrush(0.4). The new
        /// collection replaces the control's Regions as a whole.
        /// </summary>
        private void LoadBackground()
        {
            var background = new ObservableCollection<CalendarRegion>();
            foreach (var employee in _employees)
            {
                var date = StartDate;
                while (date < EndDate)
                {
                    if (BackgroundType == CalendarBackgroundType.Roster ||
                        (BackgroundType == CalendarBackgroundType.Auto && date >= DateTime.Today))
                    {
                        var roster = RosterUtils.GetRoster(EmployeeSelector.GetRoster(employee.ID), employee.RosterStart, date);
                        if (roster != null)
                        {
                            var blocks = RosterUtils.GetBlocks(roster, date, TimeSpan.FromSeconds(0),
                                TimeSpan.FromDays(1));
                            foreach (var block in blocks)
                            {
                                background.Add(new CalendarRegion
                                {
                                    Date = date,
                                    Column = employee,
                                    Start = block.Start,
                                    End = block.Finish,
                                    Background = Colors.Yellow.ToBrush(0.3)
                                });
                            }
                        }
                    }
                    else
                    {
                        foreach (var timesheet in _timesheets.Where(t => t.Employee.ID == employee.ID && t.Date == date))
                        {
                            var startvalue = !CoreUtils.IsEmpty(timesheet.Approved)
                                ? timesheet.ApprovedStart
                                : timesheet.Start;
                            var finishvalue = !CoreUtils.IsEmpty(timesheet.Approved)
                                ? timesheet.ApprovedFinish
                                : timesheet.Finish;
                            // A timesheet with no finish yet (the default zero) is drawn to the
                            // end of the day, so a 08:00 start with no finish fills 08:00 to
                            // 24:00.
                            if (finishvalue == default) finishvalue = TimeSpan.FromHours(24);

                            background.Add(new CalendarRegion
                            {
                                Date = date,
                                Column = employee,
                                Start = startvalue,
                                End = finishvalue,
                                Background = (!CoreUtils.IsEmpty(timesheet.Approved)
                                    ? Colors.LightGreen.ToBrush(0.4)
                                    : Colors.LightSalmon.ToBrush(0.4))
                            });
                        }
                    }

                    date = date.AddDays(1);
                }
            }

            CalendarControl.Regions = background;
        }

        /// <summary>
        /// Adds appointments for Standard Leave.
        /// </summary>
        /// <param name="appointments"></param>
        private void LoadStandardLeaves(IList<ICalendarAppointment> appointments)
        {
            // For each day in the range, every standard leave active that day is applied to every
            // shown employee. A leave is active when it starts on or before the day and its To
            // date plus ToTime falls after midnight of that day. A leave with To on the 5th and
            // ToTime 00:00 is therefore not active on the 5th.
            var date = StartDate;
            while (date < EndDate)
            {
                foreach (var standardleave in _standardleaves
                             .Where(x => x.From <= date && x.To.Add(x.ToTime) > date).ToArray())
                {
                    foreach (var employee in _employees)
                    {
                        // The window is clipped to FromTime on the first day and to ToTime on the
                        // last; days in between span 00:00 to 23:59:59. A leave from the 3rd at
                        // 13:00 to the 5th at 10:00 gives 13:00–23:59:59, then 00:00–23:59:59,
                        // then 00:00–10:00.
                        var from = date.Date == standardleave.From.Date
                            ? standardleave.FromTime
                            : TimeSpan.FromSeconds(0);
                        var to = date.Date == standardleave.To.Date
                            ? standardleave.ToTime
                            : TimeSpan.FromDays(1).Subtract(TimeSpan.FromSeconds(1));

                        // The window goes with the employee's roster entry to
                        // RosterUtils.GetBlocks, and one appointment is added per block returned.
                        // An employee with no roster entry for the day gets nothing.
                        var roster = RosterUtils.GetRoster(EmployeeSelector.GetRoster(employee.ID), employee.RosterStart, date);
                        if (roster == null) continue;
                        var blocks = RosterUtils.GetBlocks(roster, date, from, to);
                        foreach (var block in blocks)
                        {
                            var item = new StandardLeaveAppointment(standardleave, employee, block);
                            appointments.Add(item);
                        }
                    }
                }

                date = date.AddDays(1);
            }
        }

        /// <summary>
        /// Adds appointments for Leave Requests.
        /// </summary>
        /// <param name="appointments"></param>
        private void LoadLeaveRequests(IList<ICalendarAppointment> appointments)
        {
            // Same day-by-day walk as for standard leave, but each request applies only to its own
            // employee. The ID list check leaves out requests for employees who are not shown.
            var date = StartDate;
            while (date < EndDate)
            {
                var ids = _employees.ToArray(x => x.ID);
                var leaves = _leaverequests.Where(x =>
                    x.From <= date && x.To.Add(x.ToTime) > date && ids.Contains(x.Employee.ID)).ToArray();
                foreach (var leave in leaves)
                {
                    var employee = _employees.FirstOrDefault(x => x.ID == leave.Employee.ID);
                    if (employee == null) return;
                    var roster = RosterUtils.GetRoster(EmployeeSelector.GetRoster(employee.ID), employee.RosterStart, date);
                    if (roster == null) continue;

                    // Clipping matches LoadStandardLeaves: FromTime on the first day, ToTime on
                    // the last, and the whole day otherwise.
                    var from = date.Date == leave.From.Date ? leave.FromTime : TimeSpan.FromSeconds(0);
                    var to = date.Date == leave.To.Date ? leave.ToTime : TimeSpan.FromDays(1).Subtract(TimeSpan.FromSeconds(1));
                    var blocks = RosterUtils.GetBlocks(roster, date, from, to);
                    foreach (var block in blocks)
                    {
                        appointments.Add(new LeaveRequestAppointment(leave, employee, block));
                    }
                }

                date = date.AddDays(1);
            }
        }

        /// <summary>
        /// Adds a single appointment
        /// </summary>
        /// <param name="assignment"></param>
        /// <param name="appointments"></param>
        private void LoadAssignment(Assignment assignment, IList<ICalendarAppointment> appointments)
        {
            // Assignments whose employee is not shown get no appointment.
            var employee = _employees.FirstOrDefault(x => x.ID == assignment.Employee.ID);
            if (employee == null) return;
            var model = new AssignmentAppointment(assignment, employee, AssignmentType);
            // Edits made through the appointment are saved asynchronously. The first update
            // schedules one save on the dispatcher, and later updates before it runs are absorbed,
            // because HashSet.Add returns false for an assignment already waiting. The entry is
            // removed before saving, so an edit made after that point queues a new save.
            model.OnUpdate += () =>
            {
                if (_savingAssignments.Add(assignment))
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        _savingAssignments.Remove(assignment);
                        Client.SaveAsync(assignment, "Edited by user").LogIfFail();
                    });
                }
            };
            // When the appointment's employee changes, the column object is looked up again in
            // _employees; it becomes null if that employee is not shown.
            model.EmployeeChanged += (o, e) =>
            {
                model.Employee = _employees.FirstOrDefault(x => x.ID == assignment.Employee.ID);
            };
            appointments.Add(model);

        }

        /// <summary>
        /// Adds all the loaded assignments to the appointment list
        /// </summary>
        /// <param name="appointments"></param>
        private void LoadAssignments(IList<ICalendarAppointment> appointments)
        {
            foreach (var item in _assignments)
            {
                LoadAssignment(item, appointments);
            }
        }
        
        #endregion
        
        /// <summary>
        /// Assignments with a save already queued by LoadAssignment, matched using the Assignment
        /// type's own equality.
        /// </summary>
        private HashSet<Assignment> _savingAssignments = new();

        /// <summary>
        /// Builds a data model whose filter matches the IDs of the assignments currently held,
        /// whether loaded or added since.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            var ids = _assignments.Select(x => x.ID).ToArray();
            return new AutoDataModel<Assignment>(Filter<Assignment>.Where(x => x.ID).InList(ids));
        }
        
        /// <summary>
        /// Creates the grid on first use and stores it in the referenced field, so each editor grid
        /// is built once and then reused.
        /// </summary>
        private static T CheckGrid<T>([NotNull] ref T? grid) where T : new()
        {
            grid ??= new T();
            return grid;
        }
        
        private void ReloadColumns()
        {
            // Columns are the shown employees sorted by name; the order of _employees itself is
            // left as the selector returned it.
            CalendarControl.Columns = _employees.OrderBy(x => x.Name);
            bColumnsLoaded = true;
        }

        /// <summary>
        /// Called from the <see cref="CalendarControl"/> when the user is filling empty space up to a specific time. This function determines the width of the active roster block (if
        /// the <see cref="BackgroundType"/> is set to  <see cref="CalendarBackgroundType.Roster"/>, or <see cref="CalendarBackgroundType.Auto"/> and the date is a current or future date),
        /// or timesheet blocks (if the <see cref="BackgroundType"/> is set to <see cref="CalendarBackgroundType.Timesheet"/>, or  <see cref="CalendarBackgroundType.Auto"/> and the date 
        /// is a past date).
        /// <p />
        /// If no roster item or timesheet is found, then the returned limit is null. Otherwise, it returns the approved start value if it exists, otherwise returns the timesheet start value.
        /// </summary>
        /// <param name="date"></param>
        /// <param name="column"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        private ValueTuple<TimeSpan, TimeSpan>? GetFillBlock(DateTime date, object column, TimeSpan time)
        {
            if (column is not Employee employee) return null;
            
            // In Roster mode with a 09:00 to 17:00 block, a time of 10:30 returns (09:00, 17:00),
            // while 18:00 returns null. In timesheet mode the first matching timesheet wins, and
            // one with no finish extends to 24:00, as in LoadBackground.
            if (BackgroundType == CalendarBackgroundType.Roster ||
                (BackgroundType == CalendarBackgroundType.Auto && date >= DateTime.Today))
            {
                var roster = RosterUtils.GetRoster(EmployeeSelector.GetRoster(employee.ID), employee.RosterStart, date);
                if (roster == null) return null;
                var block = RosterUtils.GetBlocks(roster, date, TimeSpan.Zero,
                        TimeSpan.FromDays(1))
                    .FirstOrDefault(x => x.Start <= time && time <= x.Finish);
                if (block == null) return null;
                return (block.Start, block.Finish);
            }
            
            foreach (var timesheet in _timesheets.Where(t => t.Employee.ID == employee.ID && t.Date == date))
            {
                var startvalue = !CoreUtils.IsEmpty(timesheet.Approved)
                    ? timesheet.ApprovedStart
                    : timesheet.Start;
                var finishvalue = !CoreUtils.IsEmpty(timesheet.Approved)
                    ? timesheet.ApprovedFinish
                    : timesheet.Finish;
                if (finishvalue == default) finishvalue = TimeSpan.FromHours(24);

                if (startvalue <= time && time <= finishvalue)
                    return (startvalue, finishvalue);
            }
            return null;
        }

        /// <summary>
        /// Each of the two delegates given to CalendarControl recomputes the whole block and
        /// returns one end of it, or null when there is no block.
        /// </summary>
        private TimeSpan? GetFillBlockStart(DateTime date, object column, TimeSpan time)
        {
            var block = GetFillBlock(date, column, time);
            return block == null ? null : block.Value.Item1;
        }
        
        private TimeSpan? GetFillBlockEnd(DateTime date, object column, TimeSpan time)
        {
            var block = GetFillBlock(date, column, time);
            return block == null ? null : block.Value.Item2;
        }

        /// <summary>
        /// A press-and-hold opens the same menu as a right click, but without the Fill submenu on
        /// empty space.
        /// </summary>
        private void Calendar_BlockHeld(object sender, CalendarBlockEventArgs e)
        {
            OpenContextMenu(sender, e, false);
        }

        /// <summary>
        /// Fills the empty space in a slot based on the mouse position, using the current roster or past time sheet block (see <see cref="GetFillBlockStart"/>
        /// and <see cref="GetFillBlockEnd"/> for details), or the original interval if that can't be determined.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public CalendarTimeSlot FillSlot(CalendarBlockEventArgs e, CalendarTimeSlot slot)
        {
            // When GetEmptySpace finds space at the point, any bound it leaves null is taken from
            // the fill block at that time, and failing that from the event's own start or end. For
            // example, a null start and a finish of 12:00 inside a roster block from 09:00 to
            // 17:00 gives a slot from 09:00 to 12:00. If no empty space is found, the slot is
            // returned unchanged.
            if (CalendarControl.GetEmptySpace(e.Point, out var start, out var finish))
            {
                if (start == null || finish == null)
                {
                    var block = GetFillBlock(e.Date, e.Column, CalendarControl.GetTime(e.Point));
                    return new CalendarTimeSlot(slot.EmployeeID, e.Date, start ?? block?.Item1 ?? e.Start,
                        finish ?? block?.Item2 ?? e.End);
                }
                return new CalendarTimeSlot(slot.EmployeeID, e.Date, start.Value, finish.Value);
            }
            return slot;
        }

        /// <summary>
        /// Context Menu identifiers, to allow custom menus to be inserted
        /// </summary>
        public enum ContextMenuItems
        {
            Create,
            Fill
        }
        
        private void Calendar_BlockRightClicked(object sender, CalendarBlockEventArgs e)
        {
            OpenContextMenu(sender, e, true);
        }

        /// <summary>
        /// Builds the menu for whatever was hit: an assignment, a leave request, a standard leave,
        /// or empty space (a null value). The item or slot chosen becomes the model passed to
        /// CustomiseContextMenu. That call runs last, so its handlers can add to or change the
        /// built-in and zoom items.
        /// </summary>
        private void OpenContextMenu(object sender, CalendarBlockEventArgs e, bool allowFill)
        {
            object? model;
            switch (e.Value)
            {
                case AssignmentAppointment appointment:
                    
                    // Assignments linked to a meeting are edited and deleted as the meeting. Plain
                    // assignments get edit, copy and fill items instead.
                    if (appointment.Model.Meeting.Link.ID != Guid.Empty)
                        e.Menu.AddItem("Edit Meeting", image: null, tag: appointment.Model,
                            click: EditMeeting);
                    else
                    {
                        e.Menu.AddItem("Edit Assignment", image: null, tag: appointment.Model,
                            click: EditAssignment);
                        e.Menu.AddSeparator();
                        e.Menu.AddItem("Copy Assignment", image: null, tag: appointment.Model,
                            click: CopyAssignment);
                        e.Menu.AddSeparator();
                        e.Menu.AddItem("Fill Available Time", image: null, click: () =>
                        {
                            // Fill Available Time resizes the existing assignment to the empty
                            // space around the click. The appointment itself and e.Start are
                            // passed to GetEmptySpace.
                            if (CalendarControl.GetEmptySpace(e.Point, out var start, out var finish, e.Start,
                                    new object[] { appointment }))
                            {
                                // Automatic and Actual both adjust the actual times, and Booked
                                // adjusts the booked times; any other value throws.
                                var assignment = AssignmentType switch
                                {
                                    CalendarAssignmentType.Automatic or CalendarAssignmentType.Actual =>
                                        appointment.Model.Actual,
                                    CalendarAssignmentType.Booked => appointment.Model.Booked,
                                    _ => throw new InvalidEnumException<CalendarAssignmentType>(AssignmentType)
                                };
                                // A bound that GetEmptySpace could not find comes from the fill
                                // block at the click's start time; failing that, the assignment
                                // keeps its current value, so a null finish with no block leaves
                                // Finish unchanged. The model is saved at once without a reload.
                                if (start == null || finish == null)
                                {
                                    var block = GetFillBlock(e.Date, e.Column, e.Start);
                                    assignment.Start = start ?? block?.Item1 ?? assignment.Start;
                                    assignment.Finish = finish ?? block?.Item2 ?? assignment.Finish;
                                }
                                else
                                {
                                    assignment.Start = start.Value;
                                    assignment.Finish = finish.Value;
                                }

                                Client.Save(appointment.Model, "Adjusted to fill time");
                            }
                        });
                    }
                    e.Menu.AddSeparatorIfNeeded();
                    CreateDigitalFormsMenu(e.Menu, appointment);
                    e.Menu.AddSeparatorIfNeeded();
                    if (appointment.Model.Meeting.Link.ID != Guid.Empty)
                        e.Menu.AddItem("Delete Meeting", image: null, tag: appointment.Model,
                            click: DeleteMeeting);
                    else
                        e.Menu.AddItem("Delete Assignment",  image: null, tag: appointment.Model,
                            click: DeleteAssignment);

                    model = appointment.Model;
                    break;
                case LeaveRequestAppointment leave:
                    // The item is added only if the user may view leave requests, and its caption
                    // depends on edit permission; the same editor opens either way.
                    if (Security.CanView<LeaveRequest>())
                        e.Menu.AddItem(Security.CanEdit<LeaveRequest>() ? "Edit Leave" : "View Leave",  image: null, tag: leave.Model,
                            click: EditLeave);
                    model = leave.Model;
                    break;
                case StandardLeaveAppointment sl:
                    if (Security.CanView<StandardLeave>())
                        e.Menu.AddItem(Security.CanEdit<StandardLeave>()
                                ? "Edit Standard Leave"
                                : "View Standard Leave",  image: null, tag: sl.Model,
                            click: EditStandardLeave);
                    model = sl.Model;
                    break;
                case null:
                    // Empty space offers creation only for employee columns. Any other column ends
                    // the method before the zoom items and CustomiseContextMenu.
                    if (e.Column is not Employee cell) return;
                    var slot = new CalendarTimeSlot(cell.ID, e.Date, e.Start, e.End);
                    
                    // Create and Fill are named submenus so CustomiseContextMenu handlers can find
                    // them. Create uses the clicked interval as it is, while Fill widens it with
                    // FillSlot when the item is clicked.
                    var create = e.Menu.AddItem("Create...", image: null, click: null);
                    create.Name = "Menu_Create";
                    create.AddItem("New Assignment",  image: null, tag: slot, click: o => CreateAssignment(o));

                    if (allowFill)
                    {
                        var fill = e.Menu.AddItem("Fill...", image: null, click: null);
                        fill.Name = "Menu_Fill";
                        fill.AddItem("New Assignment", image: null, click: () => CreateAssignment(FillSlot(e, slot)));
                    }

                    // Paste is offered only while an assignment is copied. Creating or pasting
                    // clears the copy, so each copy pastes once.
                    if (_copiedmodel != null)
                    {
                        e.Menu.AddSeparator();
                        e.Menu.AddItem("Paste Assignment",  image: null, tag: slot, click: p => PasteAssignment(p, _copiedmodel));
                    }

                    model = slot;
                    break;
                default:
                    model = null;
                    break;
            }
            e.Menu.AddSeparatorIfNeeded();
            
            e.Menu.AddItem("Zoom In",  image: null, click: ZoomIn);
            // Zoom Out is disabled at 100%, the same floor the coercion enforces.
            e.Menu.AddItem("Zoom Out",  image: null, click: ZoomOut, enabled: Zoom > 100.00);
            e.Menu.AddItem("Reset Zoom",  image: null, click: ResetZoom);

            CustomiseContextMenu?.Invoke(e.Menu, new CalendarDataMenuEventArgs(model, e));
        }

        /// <summary>
        /// Creates the digital forms sub-menu for an appointment
        /// </summary>
        /// <param name="menu"></param>
        /// <param name="appointment"></param>
        private static void CreateDigitalFormsMenu(ContextMenu menu, AssignmentAppointment appointment)
        {
            // The form menu is tied to the assignment's ID and is given a loader that fetches that
            // assignment from the server by the same ID.
            menu.AddItem( "Digital Forms")
                .PopulateFormMenu<AssignmentForm, Assignment, AssignmentLink>(appointment.Model.ID,
                    () => new Client<Assignment>().Load(Filter<Assignment>.Where(x => x.ID).IsEqualTo(appointment.Model.ID)).First());
        }

        /// <summary>
        /// Creates a meeting for the slot's date and times, raises ItemCreated, and then lets
        /// ItemEditing handlers cancel it or handle editing themselves. Otherwise the meeting grid
        /// opens with an Assignment table pre-filled for the slot's employee and an empty
        /// MeetingItem table. The calendar reloads only if the editor returns true.
        /// </summary>
        public void CreateMeeting(CalendarTimeSlot slot)
        {
            var meeting = new Meeting
            {
                Date = slot.Date,
                Time =
                {
                    Start = slot.Start,
                    Finish = slot.End
                }
            };
            ItemCreated?.Invoke(this, new CalendarDataEventArgs(meeting));

            var handle = new CalendarHandledEventArgs<Meeting>(meeting);
            ItemEditing?.Invoke(this, handle);
            switch (handle.Status)
            {
                case CalendarHandledStatus.Cancel: return;
                case CalendarHandledStatus.Handled:
                    Refresh();
                    return;
                default:
                    CheckGrid(ref mg);
                    if (mg.EditItems(new[] { meeting }, table =>
                    {
                        if (table == typeof(Assignment))
                            return LoadMeetingEmployees(slot.EmployeeID);
                        if (table == typeof(MeetingItem))
                            return LoadMeetingItems();
                        return null;
                    }, true))
                        Refresh();
                    break;
            }
        }

        /// <summary>
        /// Builds a one-row Assignment table whose employee link is filled by
        /// LookupFactory.DoLookup for the given ID. It is used as the initial Assignment rows of a
        /// new meeting.
        /// </summary>
        private static CoreTable LoadMeetingEmployees(Guid employeeid)
        {
            var result = new CoreTable();
            result.LoadColumns(typeof(Assignment));
            var assignment = new Assignment();
            LookupFactory.DoLookup<Assignment, Employee, EmployeeLink>(assignment, x => x.Employee, employeeid);
            result.LoadRows(new[] { assignment });
            return result;
        }

        /// <summary>
        /// An empty table with MeetingItem columns, so the editor starts with no meeting items.
        /// </summary>
        private static CoreTable LoadMeetingItems()
        {
            var result = new CoreTable();
            result.LoadColumns(typeof(MeetingItem));
            return result;
        }

        /// <summary>
        /// Editor grids are created lazily through CheckGrid and kept for reuse.
        /// </summary>
        private DynamicDataGrid<Meeting>? mg;

        private AssignmentGrid? ag;

        /// <summary>
        /// The assignment chosen with Copy Assignment, held until it is pasted or a new assignment
        /// is created.
        /// </summary>
        private Assignment? _copiedmodel;

        /// <summary>
        /// Edits a meeting
        /// </summary>
        /// <param name="model"></param>
        private void EditMeeting(Assignment model)
        {
            // The meeting is loaded and edited by its linked ID through DynamicGridUtils. On save,
            // listeners are told and the data reloads.
            CheckGrid(ref mg);
            if (DynamicGridUtils.EditEntity<Meeting>(model.Meeting.Link.ID, out var meeting))
            {
                ItemChanged?.Invoke(this, new CalendarDataEventArgs(meeting));
                Refresh();
            }
        }

        /// <summary>
        /// Deletes the meeting through a stub Meeting holding only its ID. Listeners receive that
        /// stub, the data reloads, and the selection is cleared.
        /// </summary>
        private void DeleteMeeting(Assignment model)
        {
            if (MessageWindow.ShowYesNo("Are you sure you wish to delete this meeting?", "Confirm Delete") == false)
                return;
            var meeting = new Meeting() { ID = model.Meeting.Link.ID };
            Client.Delete(meeting, "Meeting Deleted from Scheduler");
            ItemChanged?.Invoke(this, new CalendarDataEventArgs(meeting));
            Refresh();
            SelectionChanged?.Invoke(this, new CalendarDataEventArgs(null));
        }

        /// <summary>
        /// Booked times come from the slot. Actual times are copied too in Actual mode, or in
        /// Automatic mode for dates up to today: an Automatic assignment dated yesterday gets
        /// actual times, one dated tomorrow does not. Cancel returns null. Handled, or a saved grid
        /// edit, adds it locally without a reload and clears any copy. If the editor closes without
        /// saving, the assignment is still returned but not added.
        /// </summary>
        public Assignment? CreateAssignment(CalendarTimeSlot slot)
        {
            var assignment = new Assignment
            {
                Date = slot.Date
            };
            assignment.Booked.Start = slot.Start;
            assignment.Booked.Finish = slot.End;
            if (AssignmentType == CalendarAssignmentType.Actual ||
                (AssignmentType == CalendarAssignmentType.Automatic && assignment.Date <= DateTime.Today))
            {
                assignment.Actual.Start = assignment.Booked.Start;
                assignment.Actual.Finish = assignment.Booked.Finish;
            }

            assignment.Employee.ID = slot.EmployeeID;
            ItemCreated?.Invoke(this, new CalendarDataEventArgs(assignment));

            var handle = new CalendarHandledEventArgs<Assignment>(assignment);
            ItemEditing?.Invoke(this, handle);
            if (handle.Status == CalendarHandledStatus.Cancel) return null;

            if (handle.Status == CalendarHandledStatus.Handled ||
                CheckGrid(ref ag).EditItems(new[] { assignment }))
            {
                _assignments.Add(assignment);
                LoadAssignment(assignment, _appointments);
                _copiedmodel = null;
            }

            return assignment;
        }

        private void EditAssignment(Assignment model)
        {
            // Assignments are loaded with only the AssignmentModel columns, so EnsureColumns is
            // given the grid's editor columns before editing. No reload follows a save.
            var grid = CheckGrid(ref ag);
            Client.EnsureColumns(model, grid.LoadEditorColumns());

            if (grid.EditItems(new[] {model}))
            {
                ItemChanged?.Invoke(this, new CalendarDataEventArgs(model));
            }
        }

        /// <summary>
        /// Deletes through a stub Assignment holding only the ID. Listeners receive that stub, the
        /// data reloads, and the selection is cleared.
        /// </summary>
        private void DeleteAssignment(Assignment model)
        {
            if (MessageWindow.ShowYesNo("Are you sure you wish to delete this assignment?", "Confirm Delete") == false)
                return;
            var assignment = new Assignment() { ID = model.ID };
            Client.Delete(assignment, "Assignment Deleted from Scheduler");
            ItemChanged?.Invoke(this, new CalendarDataEventArgs(assignment));
            Refresh();
            SelectionChanged?.Invoke(this, new CalendarDataEventArgs(null));
        }

        private void CopyAssignment(Assignment model)
        {
            _copiedmodel = model;
        }

        /// <summary>
        /// Pastes a clone with its ID and Number reset, moved to the slot's date, times and
        /// employee, using the same Actual-copy rule as CreateAssignment. It is saved at once,
        /// without the editor and without ItemCreated or ItemEditing, then added locally, and the
        /// copy is cleared.
        /// </summary>
        private Assignment? PasteAssignment(CalendarTimeSlot slot, Assignment copied)
        {
            var assignment = copied.Clone();
            assignment.Date = slot.Date;
            assignment.ID = Guid.Empty;
            assignment.Number = 0;
            assignment.CommitChanges();

            assignment.Booked.Start = slot.Start;
            assignment.Booked.Finish = slot.End;
            if (AssignmentType == CalendarAssignmentType.Actual ||
                (AssignmentType == CalendarAssignmentType.Automatic && assignment.Date <= DateTime.Today))
            {
                assignment.Actual.Start = assignment.Booked.Start;
                assignment.Actual.Finish = assignment.Booked.Finish;
            }

            assignment.Employee.ID = slot.EmployeeID;
            assignment.Employee.Clear();
            
            Client.Save(assignment, "");
            _assignments.Add(assignment);
            LoadAssignment(assignment, _appointments);
            _copiedmodel = null;
            return assignment;
        }

        /// <summary>
        /// Edits a Leave Request
        /// </summary>
        /// <param name="model"></param>
        private void EditLeave(LeaveRequest model)
        {
            // The leave grid only supplies editor columns; the edit itself goes through
            // DynamicGridUtils.EditEntity. A save reloads the data, because leave appointments are
            // built only during a load.
            var grid = CheckGrid(ref lg);
            Client.EnsureColumns(model, grid.LoadEditorColumns());

            if (DynamicGridUtils.EditEntity(model))
            {
                ItemChanged?.Invoke(this, new CalendarDataEventArgs(model));
                Refresh();
            }
        }

        private LeaveRequestGrid? lg;

        private StandardLeaveGrid? slg;

        /// <summary>
        /// Edits a StandardLeave model
        /// </summary>
        /// <param name="model"></param>
        private void EditStandardLeave(StandardLeave model)
        {
            // Same approach as EditLeave: the grid supplies the editor columns, and a save reloads
            // the data so the standard leave blocks are rebuilt for every employee.
            var grid = CheckGrid(ref slg);
            Client.EnsureColumns(model, grid.LoadEditorColumns());

            if (DynamicGridUtils.EditEntity(model))
            {
                ItemChanged?.Invoke(this, new CalendarDataEventArgs(model));
                Refresh();
            }
        }

        /// <summary>
        /// Only assignment blocks become a selection; clicks on leave or empty space report null.
        /// </summary>
        private void Calendar_BlockClicked(object sender, CalendarBlockEventArgs e)
        {          
            if (e.Value is AssignmentAppointment app)
            {
                var data = new CalendarDataEventArgs(app.Model);
                SelectionChanged?.Invoke(this, data);
            }
            else
                SelectionChanged?.Invoke(this, new CalendarDataEventArgs(null));
        }

        /// <summary>
        /// Returns the split panel to the calendar-only view.
        /// </summary>
        private void _settingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // If the panel reports this view change, _splitPanel_OnOnChanged records the settings
            // as Hidden.
            _splitPanel.View = DynamicSplitPanelView.Master;
        }

        /// <summary>
        /// Notified when the panel view changes, used to record whether the settings panel is visible or not
        /// </summary>
        private void _splitPanel_OnOnChanged(object? sender, DynamicSplitPanelSettings e)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            
            // If we're moving to the settings panel, and settings aren't currently visible, then they are now visible ...
            if (e.View == DynamicSplitPanelView.Combined && SettingsVisible != CalendarSettingsVisibility.Visible)
            {
                SettingsVisible = CalendarSettingsVisibility.Visible;
            }
            // If we're moving away from the settings panel, and settings are currently visible, then they are now hidden ...
            else if (e.View == DynamicSplitPanelView.Master && SettingsVisible == CalendarSettingsVisibility.Visible)
            {
                SettingsVisible = CalendarSettingsVisibility.Hidden;
            }
            
        }
        
        /// <summary>
        /// Shortens an employee's column header to fit its width. Under 75 units it shows initials;
        /// under 150 it shows the first word plus the second word's initial; otherwise it shows the
        /// full name. "Alpha Beta" becomes "AB" when narrow and "Alpha B" at medium width, while a
        /// one-word name shows its first letter or the word itself.
        /// </summary>
        private void TextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is not TextBlock block) return;
            if (block.Tag is not Employee employee) return;
            var text = employee.Name;
            var split = employee.Name.Split(' ');
            if (block.ActualWidth < 75)
            {
                text = (split[0].Length > 0 ? split[0].Substring(0, 1) : "")
                       + (split.Length > 1 ? split.Skip(1).First().Substring(0, 1).ToUpper() : "");
            }
            else
            if (block.ActualWidth < 150)
            {
                text = split.First()
                       + " " + (split.Length > 1 ? split.Skip(1).First().Substring(0, 1).ToUpper() : "");
            }
            block.Text = text;
        }

        /// <summary>
        /// Moves back one day in Day view and one week in either week view; WorkWeek also moves
        /// seven days, so it lands on the previous week. The SelectedDate callback then saves the
        /// date and reloads.
        /// </summary>
        private void Left_Click(object? sender, RoutedEventArgs e)
        {
            SelectedDate += CalendarView switch
            {
                CalendarViewType.Day => TimeSpan.FromDays(-1),
                CalendarViewType.WorkWeek => TimeSpan.FromDays(-7),
                CalendarViewType.Week => TimeSpan.FromDays(-7),
                _ => throw new InvalidEnumException<CalendarViewType>(CalendarView)
            };
        }

        /// <summary>
        /// Mirror of Left_Click: forward one day in Day view and seven days in either week view.
        /// </summary>
        private void Right_Click(object? sender, RoutedEventArgs e)
        {
            SelectedDate += CalendarView switch
            {
                CalendarViewType.Day => TimeSpan.FromDays(1),
                CalendarViewType.WorkWeek => TimeSpan.FromDays(7),
                CalendarViewType.Week => TimeSpan.FromDays(7),
                _ => throw new InvalidEnumException<CalendarViewType>(CalendarView)
            };
        }

        private void Today_Click(object? sender, RoutedEventArgs e)
        {
            SelectedDate = DateTime.Today;
        }

        /// <summary>
        /// Stores the flag in Properties and saves; the shown date is not changed, and the flag
        /// takes effect at the next Setup. The Events check stops Setup's own assignment of
        /// IsChecked from saving again.
        /// </summary>
        private void AlwaysTodayBox_Checked(object sender, RoutedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.Events)) return;
            Properties.AlwaysStartOnToday = AlwaysTodayBox.IsChecked.GetValueOrDefault();
            DoSaveSettings();
        }
    }
}
