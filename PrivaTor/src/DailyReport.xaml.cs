/*
 * Drives a daily activity report screen: a day calendar of the signed-in employee's assignments,
 * an editor panel for the selected assignment, a notes box for the day's timesheet, and a side
 * list of Kanban tasks the employee is assigned to. Setup loads the saved screen settings and the
 * employee, builds RequiredReports from unconfirmed timesheets, wires the editors, then jumps to a
 * required day through GotoCurrentRequiredReport and ConfigureBookingsList. Editor changes flow
 * back into SelectedAssignment in EditorValueChanged and are saved at once, while
 * Assignment_Changed pushes model changes the other way. Flags such as bSelectingAssignment,
 * bLoadingSettings and bProgramaticallyChanging stop these two-way updates from re-entering each
 * other. Confirming a day stamps its timesheets, removes it from RequiredReports and moves on to
 * the next required day.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.WPF;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Microsoft.Win32;
using PRS.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for DailyReport.xaml
    /// </summary>
    public partial class DailyReport : UserControl, IPanel<Assignment>, IDynamicEditorHost
    {
        #region "Daily Report"
        /// <summary>
        /// Per-user screen settings (zoom, favourites, public-task toggle, column width); loaded in
        /// Setup and saved back by every handler that changes one of them, so it must be loaded
        /// before any of those handlers run.
        /// </summary>
        private DailyActivityScreenSettings? _settings;

        /// <summary>
        /// Grid used only to open the edit dialog for a task double-clicked in the task list.
        /// </summary>
        private KanbanGrid kg = new KanbanGrid();

        /// <summary>
        /// One entry per day that still has unconfirmed timesheets, sorted by date as loaded; the
        /// date navigation, the highlighted dates and the confirm flow all read it. When nothing is
        /// left to confirm it holds a single placeholder for today with an empty ID, so it is never
        /// empty after Setup.
        /// </summary>
        private readonly List<RequiredReport> RequiredReports = new List<RequiredReport>();

        /// <summary>
        /// Gives the calendar fixed settings: a day view in fifteen-minute intervals, limited to
        /// the current employee, with only the zoom taken from the saved settings. Employee and
        /// _settings must already be loaded, which Setup does before Calendar.Setup.
        /// </summary>
        private CalendarSettings Calendar_OnLoadSettings(object sender)
        {
            return new CalendarSettings
            {
                SettingsVisible = CalendarSettingsVisibility.Disabled,
                AssignmentType = CalendarAssignmentType.Automatic,
                CalendarView = CalendarViewType.Day,
                BackgroundType = CalendarBackgroundType.Automatic,
                TimeInterval = CalendarTimeInterval.FifteenMinutes,
                EmployeeSelection = new EmployeeSelectorData(new Guid[] { Guid.Empty }, new Guid[] { Employee.ID }),
                Zoom = _settings.Zoom
            };
        }
        /// <summary>
        /// Only the zoom is persisted from the calendar's settings; everything else is reset by
        /// Calendar_OnLoadSettings on the next load.
        /// </summary>
        private void Calendar_OnSaveSettings(object sender, CalendarSettings properties)
        {
            _settings.Zoom = properties.Zoom;
            new UserConfiguration<DailyActivityScreenSettings>().Save(_settings);
        }

        /// <summary>
        /// Set while SetCurrentDay changes the date picker, so DatePicker_SelectedDateChanged does
        /// not rebuild the view a second time; SetCurrentDay calls ConfigureBookingsList itself.
        /// </summary>
        private bool bProgramaticallyChanging = false;

        /// <summary>
        /// Set while Setup copies the saved ShowPublicTasks value onto the checkbox, so
        /// ShowPublicTasks_Checked neither saves the settings nor reloads tasks for that change.
        /// </summary>
        bool bLoadingSettings = false;

        /// <summary>
        /// Status of the task list currently shown; LoadKanbans filters on it and the task context
        /// menu uses it to leave out the move to the list already shown.
        /// </summary>
        KanbanStatus _taskcategory;

        /// <summary>
        /// Import and window-tracker buttons are shown only when the security tokens allow them;
        /// the calendar time spacing follows the control's height through the SizeChanged handler.
        /// </summary>
        public DailyReport()
        {
            InitializeComponent();

            Calendar.SizeChanged += UpdateCalendarTimeSpacing;

            ImportEmails.Visibility = Security.CanImport<Email>() ? Visibility.Visible : Visibility.Collapsed;
            ImportEmailsImage.Source = Lucide.locate_fixed;
            ProcessWindowTrackers.Visibility = Security.IsAllowed<Selnoto.Classes.MonitorApplicationWindows>() ? Visibility.Visible : Visibility.Collapsed;
            ImportHistoryImage.Source = Lucide.mail_open;
            ConfirmTimeSheetImage.Source = Lucide.check_circle;
        }

        /// <summary>
        /// Picks the gap between time labels from the calendar's height, taller calendars getting
        /// finer spacing; for example a height of 450 falls in the 300 to 600 band and gets 30
        /// minutes, and 200 gets one hour.
        /// </summary>
        private void UpdateCalendarTimeSpacing(object o, SizeChangedEventArgs e)
        {
            var actualHeight = Calendar.ActualHeight;
            if (actualHeight > 0)
            {
                TimeSpan spacing;
                if (actualHeight < 150)
                    spacing = TimeSpan.FromHours(2);
                else if(actualHeight > 150 && actualHeight < 300)
                    spacing = TimeSpan.FromHours(1);
                else if(actualHeight > 300 && actualHeight < 600)
                    spacing = TimeSpan.FromMinutes(30);
                else if(actualHeight > 600 && actualHeight < 900)
                    spacing = TimeSpan.FromMinutes(15);
                else
                    spacing = TimeSpan.FromMinutes(10);
                Calendar.TimeSpacing = spacing;
            }
            else
            {
                //We're not configured yet - just use 10 minutes
                Calendar.TimeSpacing = TimeSpan.FromMinutes(10);
            }
        }

        #region IDynamicEditorHost

        /// <summary>
        /// Routes each lookup request to the handler for that editor; editors other than Activity,
        /// Kanban and ITP get no lookups from here.
        /// </summary>
        public void LoadLookups(ILookupEditorControl editor)
        {
            if (editor == Activity)
                Activity_OnDefineLookups(editor);
            else if (editor == Kanban)
                Task_OnDefineLookups(editor);
            else if(editor == ITP)
                ITP_OnDefineLookups(editor);
        }

        /// <summary>
        /// Editors hosted here describe properties of Assignment.
        /// </summary>
        public Type GetEditorType() => typeof(Selnoto.Classes.Assignment);

        /// <summary>
        /// Lookups and editors see the selected assignment as the single item being edited.
        /// </summary>
        BaseObject[] IDynamicEditorHost.GetItems()
        {
            return new BaseObject[] { SelectedAssignment };
        }

        /// <summary>
        /// Each column gets its own copy of its editor definition, so configuring one editor does
        /// not change the shared column definition.
        /// </summary>
        public BaseEditor GetEditor(DynamicGridColumn column)
        {
            return column.Editor.CloneEditor();
        }

        #endregion

        /// <summary>
        /// Order matters here: settings and the employee must be loaded before Calendar.Setup,
        /// which calls Calendar_OnLoadSettings, and RequiredReports must be filled before
        /// GotoCurrentRequiredReport indexes into it. Calendar updates stay disabled for the whole
        /// setup and are re-enabled with a refresh even if a step throws.
        /// </summary>
        public void Setup()
        {
            Calendar.DisableUpdate();
            try
            {
                // Runs the settings load and the employee load at the same time; Parallel.ForEach
                // returns only after both actions finish, so both fields are set when the next
                // lines read them.
                Parallel.ForEach(new Action[]
                {
                    () => {
                        _settings = new UserConfiguration<DailyActivityScreenSettings>().Load(true);
                    },
                    () => {
                        Employee = new Client<Employee>()
                            .Load(Filter<Employee>.Where(x => x.User.ID).IsEqualTo(ClientFactory.UserGuid))
                            .FirstOrDefault();
                    },
                },
                a => a());

                bLoadingSettings = true;
                try
                {
                    ShowPublicTasks.IsChecked = _settings.ShowPublicTasks;
                }
                finally
                {
                    bLoadingSettings = false;
                }

                Calendar.Setup();

                LoadRequiredReports();

                // When every timesheet is confirmed, a placeholder report for today is added so
                // the calendar still has a day to show. Its empty ID makes
                // TimeSheetEditorValueChanged skip saving notes, and the confirm buttons
                // are hidden because there is nothing to confirm.
                if (!RequiredReports.Any())
                {
                    // Default view of 06:00 to 18:00 for the placeholder day, used when no roster
                    // blocks exist for today.
                    var start = TimeSpan.FromHours(6);
                    var finish = TimeSpan.FromHours(18);

                    var roster = Calendar.GetRoster(Employee.ID, DateTime.Today);
                    var blocks = roster?.GetBlocks(DateTime.Today, TimeSpan.FromSeconds(0), TimeSpan.FromDays(1));
                    if (blocks != null && blocks.Any())
                    {
                        // Starting from one full day, keeps the earliest block start; with blocks
                        // 07:30 to 12:00 and 13:00 to 16:30 the placeholder runs from 07:30.
                        start = blocks.Aggregate(TimeSpan.FromDays(1), (time, block) => time.Ticks >= block.Start.Ticks ? block.Start : time);

                        // Starting from zero, keeps the latest block finish; with the blocks above
                        // the placeholder ends at 16:30.
                        finish = blocks.Aggregate(TimeSpan.Zero, (time, block) => time.Ticks <= block.Finish.Ticks ? block.Finish : time);
                    }
                    RequiredReports.Add(new RequiredReport(Guid.Empty, DateTime.Today, start, finish, ""));
                    ConfirmDock.Visibility = Visibility.Collapsed;
                }

                // The text and memo editors have ImmediateUpdates turned off, while the time
                // editors keep their defaults.
                ConfigureEditor(Title, new TextBoxEditor { ImmediateUpdates = false });
                ConfigureEditor(ActivityNotes, new MemoEditor { ImmediateUpdates = false });
                ConfigureEditor(Start, new TimeOfDayEditor());
                ConfigureEditor(Duration, new TimeOfDayEditor());
                ConfigureEditor(Finish, new TimeOfDayEditor());

                ConfigureEditor(Notes, new MemoEditor { ImmediateUpdates = false });

                // Activity, Task and Job editors take their definitions from the Assignment schema
                // so their lookups match the data model.
                Activity.EditorDefinition = DatabaseSchema.Property(typeof(Selnoto.Classes.Assignment), CoreUtils.GetFullPropertyName<Selnoto.Classes.Assignment, Guid>(c => c.Activity.ID, ".")).Editor as CodePopupEditor;
                ConfigureEditor(Activity);

                // ITP is given its definition here but is configured later, in SelectAssignment or
                // EditorValueChanged, when a job is known.
                ITP.EditorDefinition = DatabaseSchema.Property(typeof(Selnoto.Classes.Assignment), "ITP.ID").Editor as ILookupEditor;
                Kanban.EditorDefinition = DatabaseSchema.Property(typeof(Selnoto.Classes.Assignment), "Task.ID").Editor as ILookupEditor;
                ConfigureEditor(Kanban);

                Job.EditorDefinition = DatabaseSchema.Property(typeof(Selnoto.Classes.Assignment), "Job.ID").Editor as CodePopupEditor;
                ConfigureEditor(Job);

                // Shows the day at RequiredReportIndex, which starts at zero, so the earliest
                // required day is shown first.
                GotoCurrentRequiredReport();

                // The task list starts on open tasks.
                LoadKanbans(KanbanStatus.Open);
            }
            finally
            {
                Calendar.EnableUpdate();
                Calendar.Refresh();
            }
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        /// <summary>
        /// Builds RequiredReports from this employee's timesheets that are unconfirmed and not tied
        /// to a valid leave request, grouping them by calendar day. Each day keeps the ID of its
        /// first timesheet, the earliest start, the latest finish and the non-empty notes joined by
        /// a separator line. For example two rows on one day, 08:00 to 12:00 and 13:00 to 17:00,
        /// give one report spanning 08:00 to 17:00.
        /// </summary>
        private void LoadRequiredReports()
        {
            // Sorting by date is what lets the loop below close a group whenever the date changes.
            var timesheets = new Client<TimeSheet>().Query(
                Filter<TimeSheet>.Where(x => x.Employee.ID).IsEqualTo(Employee.ID)
                .And(x => x.Confirmed).IsEqualTo(DateTime.MinValue)
                .And(x => x.LeaveRequest).NotLinkValid(),
                Columns.None<TimeSheet>()
                .Add(x => x.ID)
                .Add(x => x.Date)
                .Add(x => x.Start)
                .Add(x => x.Finish)
                .Add(x => x.Notes),
                new SortOrder<TimeSheet>(x => x.Date, SortDirection.Ascending), null);

            // The running group starts empty; MaxValue and MinValue make the first row's start and
            // finish win the comparisons.
            var id = Guid.Empty;
            DateTime currentDate = DateTime.MinValue;
            TimeSpan currentStart = TimeSpan.MaxValue, currentFinish = TimeSpan.MinValue;
            List<string> notes = new List<string>();

            foreach (var row in timesheets.Rows)
            {
                var currentID = row.Get<TimeSheet, Guid>(x => x.ID);
                var date = row.Get<TimeSheet, DateTime>(c => c.Date).Date;
                var start = row.Get<TimeSheet, TimeSpan>(c => c.Start);
                var finish = row.Get<TimeSheet, TimeSpan>(c => c.Finish);
                var note = row.Get<TimeSheet, string>(c => c.Notes);

                // A new date closes the previous group, if there is one, and starts a new one
                // seeded with this row's ID.
                if (currentDate != date)
                {
                    if (id != Guid.Empty)
                    {
                        RequiredReports.Add(new RequiredReport(id, currentDate, currentStart, currentFinish, string.Join("\n===================================\n", notes)));
                    }
                    id = currentID;
                    currentDate = date;
                    currentStart = TimeSpan.MaxValue;
                    currentFinish = TimeSpan.MinValue;
                    notes.Clear();
                }
                // Widens the day's span to include this row.
                currentStart = currentStart > start ? start : currentStart;
                currentFinish = currentFinish < finish ? finish : currentFinish;
                if (!string.IsNullOrEmpty(note))
                    notes.Add(note);

            }
            // The last group is never closed inside the loop, so it is added here.
            if (id != Guid.Empty)
            {
                RequiredReports.Add(new RequiredReport(id, currentDate, currentStart, currentFinish, string.Join("\n===================================\n", notes)));
            }
        }


        /// <summary>
        /// The employee linked to the signed-in user, loaded in Setup; rosters, assignments,
        /// lookups and new tasks all use its ID.
        /// </summary>
        public Employee Employee { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public bool IsReady { get; set; }

        public void CreateToolbarButtons(IPanelHost host)
        {
        }

        public string SectionName => "Daily Report";

        /// <summary>
        /// The panel's data model is whatever the calendar provides for the selection.
        /// </summary>
        public DataModel DataModel(Selection selected)
        {
            return Calendar.DataModel(selected);
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        /// <summary>
        /// Reloads the calendar and the task list, keeping the current task status.
        /// </summary>
        public void Refresh()
        {
            RefreshAssignments();
            LoadKanbans();
        }

        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>();
        }

        /// <summary>
        /// Raised after the timesheets for the selected date are confirmed.
        /// </summary>
        public event TimeSheetConfirmedEvent? OnTimeSheetConfirmed;

        /// <summary>
        /// Replaces the given menu item with a new item at the same position. With no favourites it
        /// is a single "Create New Assignment" or "Fill Time" item; with favourites it becomes
        /// "Create" or "Fill" with a plain "New Assignment" entry, a separator and one entry per
        /// favourite.
        /// </summary>
        private void PopulateFavourites(ItemsControl parent, MenuItem item, CalendarBlockEventArgs e, CalendarTimeSlot slot, bool fillTime)
        {
            var index = parent.Items.IndexOf(item);
            parent.Items.RemoveAt(index);

            bool hasfavourites = _settings.Favourites?.Any() == true;


            // The nested condition picks among the four headers from hasfavourites first, then
            // fillTime.
            var submenu = parent.AddMenuItem(hasfavourites ? fillTime ? "Fill" : "Create" : fillTime ? "Fill Time" : "Create New Assignment", null, () =>
            {
                CreateNewAssignment(FillSlot(), null);
            }, true, index);

            if (hasfavourites)
            {
                submenu.AddItem("New Assignment", null, () =>
                {
                    CreateNewAssignment(FillSlot(), null);
                });

                submenu.AddSeparator();

                foreach (var favourite in _settings.Favourites)
                {
                    submenu.AddMenuItem(favourite.Title, null, () => { CreateNewAssignment(FillSlot(), favourite); });
                }
            }


            // Works out the slot when an item is clicked, not when the menu is built. Fill mode
            // asks the calendar to fill the gap; otherwise the slot is one hour from its start, so
            // a click at 09:00 creates 09:00 to 10:00.
            CalendarTimeSlot FillSlot()
            {
                if (fillTime)
                    return Calendar.FillSlot(e, slot);

                return new CalendarTimeSlot(slot.EmployeeID, slot.Date, slot.Start, slot.Start + TimeSpan.FromHours(1));
            }
        }

        /// <summary>
        /// Rebuilds the calendar's own create and fill menu items, where present, so they offer the
        /// saved favourites.
        /// </summary>
        private void PopulateFavourites(ItemsControl menu, CalendarTimeSlot slot, CalendarBlockEventArgs e)
        {
            var submenu = menu.FindMenuItem("Menu_Create");
            if(submenu != null)
            {
                if(submenu.Parent is ItemsControl parent)
                {
                    PopulateFavourites(parent, submenu, e,  slot, false);
                }
            }

            var fillmenu = menu.FindMenuItem("Menu_Fill");
            if (fillmenu != null)
            {
                if (fillmenu.Parent is ItemsControl parent)
                {
                    // Puts a separator before the fill entry, if one is needed, so it stays apart
                    // from the items above it.
                    parent.AddMenuSeparatorIfNeeded(parent.Items.IndexOf(fillmenu));
                    PopulateFavourites(parent, fillmenu, e, slot, true);
                }
            }
        }

        /// <summary>
        /// A right-click on an empty time slot gets the favourite-aware create and fill items. A
        /// right-click on an assignment gets a separator at position 1, a set or update favourite
        /// item at position 2 and, when favourites exist, a manage item at position 3, so these
        /// insertions depend on the menu already holding an item at position 0.
        /// </summary>
        private void Assignments_OnCustomiseContextMenu(object sender, CalendarDataMenuEventArgs args)
        {
            if (sender is not ContextMenu menu) return;
            if (args.Item is CalendarTimeSlot slot)
            {
                PopulateFavourites(menu, slot, args.Args);
                return;
            }

            if (args.Item is Assignment assignment)
            {
                menu.Items.Insert(1, new Separator());
                var item = new MenuItem
                {
                    Header = GetFavourite(assignment) == null ? "Set As Favourite" : "Update Favourite"
                };
                item.Click += (o, a) =>
                {
                    SetAsFavourite(assignment);
                };
                menu.Items.Insert(2, item);

                if (_settings.Favourites.Any())
                {
                    var manageFavourite = new MenuItem
                    {
                        Header = "Manage Favourites"
                    };
                    manageFavourite.Click += ManageFavourites_Click;
                    menu.Items.Insert(3, manageFavourite);
                }
            }
        }

        /// <summary>
        /// Favourites are matched to an assignment by an exact, case-sensitive Title comparison, so
        /// two assignments with the same title share one favourite.
        /// </summary>
        private AssignmentFavourite? GetFavourite(Assignment? model)
        {
            return model != null ? _settings.Favourites.FirstOrDefault(x => string.Equals(x.Title, model.Title)) : null;
        }

        /// <summary>
        /// Creates a favourite keyed by the assignment's title, or updates the existing one,
        /// copying its job, ITP and activity, then saves the settings. The favourite's ActivityName
        /// receives the activity's Code.
        /// </summary>
        private void SetAsFavourite(Selnoto.Classes.Assignment? model)
        {
            if (model is null)
            {
                MessageBox.Show("Please select an Assignment first!");
                return;
            }

            var isCreated = false;
            var fav = GetFavourite(model);
            if (fav == null)
            {
                isCreated = true;
                fav = new AssignmentFavourite { Title = model.Title };
                _settings.Favourites.Add(fav);
            }
            fav.JobID = model.Job.ID;
            fav.JobNumber = model.Job.JobNumber;
            fav.ITPID = model.ITP.ID;
            fav.ITPCode = model.ITP.Code;
            fav.ActivityID = model.Activity.ID;
            fav.ActivityColor = model.Activity.Color;
            fav.ActivityName = model.Activity.Code;

            new UserConfiguration<DailyActivityScreenSettings>().Save(_settings);
            MessageBox.Show(isCreated ? "Favourite Created!" : "Favourite Updated!");
        }

        /// <summary>
        /// The dialog edits the favourites list in place; the settings are saved after it closes
        /// whatever the dialog result.
        /// </summary>
        private void ManageFavourites_Click(object sender, RoutedEventArgs e)
        {
            new DailyReportFavouriteWindow(_settings.Favourites).ShowDialog();
            new UserConfiguration<DailyActivityScreenSettings>().Save(_settings);
        }

        private void ViewEmailInterfaceForm_Click(object sender, RoutedEventArgs e)
        {
            new EmailInterfaceForm { FromDate = Calendar.SelectedDate, ToDate = Calendar.SelectedDate }.ShowDialog();
        }

        private void ProcessWindowTrackerMenu_Click(object sender, RoutedEventArgs e)
        {
            var summary = new WindowTrackerSummary(Employee.ID, Calendar.SelectedDate);
            summary.ShowDialog();
        }

        /// <summary>
        /// Hooks ItemCreated only for the duration of CreateAssignment, so the favourite's values,
        /// or blanks when there is none, are applied to the assignment that call creates and to no
        /// later ones. A created assignment is then selected into the editors.
        /// </summary>
        private void CreateNewAssignment(CalendarTimeSlot slot, AssignmentFavourite? favourite)
        {
            CalendarDataEvent populate = (sender, args) =>
            {
                PopulateFavourite(args.Item as Assignment, favourite);
            };
            Calendar.ItemCreated += populate;
            var created = Calendar.CreateAssignment(slot);
            Calendar.ItemCreated -= populate;
            if (created is object)
            {
                SelectAssignment(created);
            }
        }

        /// <summary>
        /// Fills the new assignment from the favourite, or clears title, job, ITP and activity when
        /// there is none, then saves it straight away.
        /// </summary>
        private void PopulateFavourite(Assignment? assignment, AssignmentFavourite? favourite)
        {
            if (assignment == null) return;

            assignment.Title = favourite != null ? favourite.Title : "";
            assignment.Job.ID = favourite != null ? favourite.JobID : Guid.Empty;
            assignment.ITP.ID = favourite != null ? favourite.ITPID : Guid.Empty;
            assignment.Activity.ID = favourite != null ? favourite.ActivityID : Guid.Empty;
            assignment.Activity.Color = favourite != null ? favourite.ActivityColor : "";

            new Client<Assignment>().Save(assignment, "Created by Daily Report");
        }

        private void RefreshAssignments()
        {
            Calendar.Refresh();
        }

        /// <summary>
        /// Set while SelectAssignment loads values into the editors, so EditorValueChanged does not
        /// treat those loads as user edits.
        /// </summary>
        private bool bSelectingAssignment;

        /// <summary>
        /// Saves pending changes on the old selection before switching; clicking empty space clears
        /// the selection and disables the editors.
        /// </summary>
        private void Assignments_OnSelectionChanged(object sender, ICalendarDataEventArgs args)
        {
            if (args.Item is Assignment model)
            {
                //Check to see if the previously selected assignment has changed.
                CheckandSaveAssignment();

                SelectAssignment(model);
            }
            else
                SelectAssignment(null);
        }

        /// <summary>
        /// Saves the selected assignment only when it reports changes; the save result is ignored.
        /// </summary>
        private void CheckandSaveAssignment()
        {
            if (SelectedAssignment is not null && SelectedAssignment.IsChanged())
            {
                new Client<Assignment>().Save(SelectedAssignment, "", (o, e) =>
                {
                });
            }
        }

        /// <summary>
        /// Loads the assignment, or blanks when it is null, into every editor and enables them only
        /// when there is one. Duration is shown as Finish minus Start. The ITP editor is
        /// reconfigured only when the job value actually changes, because its lookups depend on the
        /// selected assignment's job. Job stays disabled while the assignment has a valid task.
        /// </summary>
        private void SelectAssignment(Selnoto.Classes.Assignment? assignment)
        {
            Logger.Send(LogType.Information, ClientFactory.UserID, "Into Assignment_SelectionChanged()");

            bSelectingAssignment = true;
            try
            {
                SelectedAssignment = assignment;

                var enabled = assignment is object;

                SetEditorValue(Title, enabled ? assignment?.Title : "", enabled);
                SetEditorValue(ActivityNotes, enabled ? assignment?.Description : "", enabled);
                SetEditorValue(Start, enabled ? assignment?.Actual.Start : TimeSpan.MinValue, enabled);
                SetEditorValue(Duration, enabled ? assignment.Actual.Finish - assignment.Actual.Start : TimeSpan.MinValue, enabled);
                SetEditorValue(Finish, enabled ? assignment?.Actual.Finish : TimeSpan.MinValue, enabled);


                var oldValue = Job.Value;
                SetEditorValue(Job, enabled ? assignment.Job.ID : Guid.Empty, enabled);
                if(enabled && !Equals(oldValue, Job.Value))
                {
                    ConfigureEditor(ITP);
                }
                SetEditorValue(ITP, enabled ? assignment.ITP.ID : Guid.Empty, enabled);
                Activity.Value = enabled ? assignment.Activity.ID : Guid.Empty;
                Activity.IsEnabled = enabled;

                Kanban.Value = enabled ? assignment?.Task.ID : Guid.Empty;
                Kanban.IsEnabled = enabled;

                Job.IsEnabled = enabled ? !assignment.Task.IsValid() : false;

                if (assignment is object)
                {
                    // Focus goes to Title when the assignment has no title yet, otherwise to the
                    // day's Notes.
                    if (string.IsNullOrWhiteSpace(Title.Value))
                        Title.SetFocus();
                    else
                        Notes.SetFocus();
                }

                if (assignment != null)
                {
                    // A weak subscription means the assignment does not keep this control alive; a
                    // handler is added each time an assignment is selected, and Assignment_Changed
                    // ignores events from any assignment no longer selected.
                    WeakEventManager<Selnoto.Classes.Assignment, PropertyChangedEventArgs>.AddHandler(assignment, nameof(assignment.PropertyChanged), Assignment_Changed);
                }
            }
            finally
            {
                bSelectingAssignment = false;
            }

            Logger.Send(LogType.Information, ClientFactory.UserID, "Out Of Assignment_SelectionChanged()");
        }

        /// <summary>
        /// Mirrors property changes on the selected assignment into the matching editor, for
        /// example after the calendar moves or resizes a block. Setting the task also re-evaluates
        /// whether Job can be edited.
        /// </summary>
        private void Assignment_Changed(object? sender, PropertyChangedEventArgs e)
        {
            if (sender != SelectedAssignment)
                return;

            if (e.PropertyName == nameof(SelectedAssignment.Title))
                SetEditorValue(Title, SelectedAssignment.Title, true);
            else if (e.PropertyName == nameof(SelectedAssignment.Description))
                SetEditorValue(ActivityNotes, SelectedAssignment.Description, true);
            else if(e.PropertyName == "Actual.Start")
                SetEditorValue(Start, SelectedAssignment.Actual.Start, true);
            else if(e.PropertyName == "Actual.Duration")
                SetEditorValue(Duration, SelectedAssignment.Actual.Duration, true);
            else if(e.PropertyName == "Actual.Finish")
                SetEditorValue(Finish, SelectedAssignment.Actual.Finish, true);
            else if(e.PropertyName == "Job.ID")
                SetEditorValue(Job, SelectedAssignment.Job.ID, true);
            else if(e.PropertyName == "ITP.ID")
                SetEditorValue(ITP, SelectedAssignment.ITP.ID, true);
            else if(e.PropertyName == "Activity.ID")
                SetEditorValue(Activity, SelectedAssignment.Activity.ID, true);
            else if(e.PropertyName == "Task.ID")
            {
                SetEditorValue(Kanban, SelectedAssignment.Task.ID, true);
                Job.IsEnabled = !SelectedAssignment.Task.IsValid();
            }
        }

        /// <summary>
        /// Attaches the editor to this host, optionally replaces its definition, configures it, and
        /// sets Loaded only after configuration.
        /// </summary>
        private void ConfigureEditor(BaseDynamicEditorControl editor, BaseEditor? definition = null)
        {
            editor.Host = this;
            if (definition != null)
                editor.EditorDefinition = definition;
            editor.Configure();
            editor.Loaded = true;
        }

        /// <summary>
        /// Writes a value under the editor's own column name and sets its enabled state, with
        /// Loaded cleared for the write and set again afterwards.
        /// </summary>
        private void SetEditorValue(BaseDynamicEditorControl editor, object? value, bool enabled)
        {
            editor.Loaded = false;
            editor.SetValue(editor.ColumnName, value);
            editor.IsEnabled = enabled;
            editor.Loaded = true;
        }

        /// <summary>
        /// A block dropped onto the calendar arrives with an empty ID; it is given 30 minutes and
        /// saved so it gets a database ID.
        /// </summary>
        private void Assignments_OnItemChanged(object sender, ICalendarDataEventArgs args)
        {
            if (args.Item is Assignment assignment && assignment.ID == Guid.Empty)
            {
                using (new WaitCursor())
                {
                    assignment.Actual.Duration = new TimeSpan(0, 30, 0);
                    new Client<Assignment>().Save(assignment, "Created from Daily Report Drag & Drop");
                }
            }
        }

        /// <summary>
        /// Applies user edits to the selected assignment and saves it. Values are ignored when
        /// nothing is selected or while SelectAssignment is loading the editors.
        /// </summary>
        private void EditorValueChanged(IDynamicEditorControl sender, Dictionary<string, object> values)
        {
            if (SelectedAssignment is null || bSelectingAssignment)
                return;

            DumpAssignmentValues(SelectedAssignment);

            // Snapshot of all values before the edit, compared below to find properties that moved
            // as a side effect.
            var before = SelectedAssignment.GetValues(true);
            //Update the model with the changed values
            foreach (var key in values.Keys)
            {
                CoreUtils.SetPropertyValue(SelectedAssignment, key, values[key]);

                // Choosing a task locks Job, and choosing none unlocks it; when the same change
                // carries a Job.ID it is applied here too.
                if (key.Equals("Task.ID"))
                {
                    Job.IsEnabled = values[key] is null || ((Guid)values[key]).Equals(Guid.Empty);
                    if (values.ContainsKey("Job.ID"))
                    {
                        SelectedAssignment.Job.ID = (Guid)values["Job.ID"];
                    }
                }
                // A new job invalidates the ITP choice, so the ITP editor is reconfigured for the
                // new job and the ITP is cleared.
                if (key.Equals("Job.ID"))
                {
                    ConfigureEditor(ITP);
                    SelectedAssignment.ITP.ID = Guid.Empty;
                }
                
            }

            var after = SelectedAssignment.GetValues(true);
            // Keys whose values changed although the user did not edit them, including a change
            // from null to a value.
            var changed = before.Keys.Where(x => !values.Keys.Contains(x) &&(before[x] == null && after[x] != null || (before[x] != null && !before[x].Equals(after[x]))));
            // Only the three time editors are refreshed for such side changes; the edited key
            // keeps the value the user typed.
            foreach (var key in changed)
            {
                if(key.Equals("Actual.Start"))
                    SetEditorValue(Start, SelectedAssignment.Actual.Start, Start.IsEnabled);
                else if(key.Equals("Actual.Duration"))
                    SetEditorValue(Duration, SelectedAssignment.Actual.Duration, Duration.IsEnabled);
                else if(key.Equals("Actual.Finish"))
                    SetEditorValue(Finish, SelectedAssignment.Actual.Finish, Finish.IsEnabled);
            }
            // Enforces a 15-minute minimum and moves Finish to match; a block starting at 09:00
            // with 5 minutes becomes 09:00 to 09:15.
            if(SelectedAssignment.Actual.Duration < new TimeSpan(0, 15, 0))
            {
                SelectedAssignment.Actual.Duration = new TimeSpan(0, 15, 0);
                SetEditorValue(Duration, SelectedAssignment.Actual.Duration, Duration.IsEnabled);

                SelectedAssignment.Actual.Finish = SelectedAssignment.Actual.Start + SelectedAssignment.Actual.Duration;
                SetEditorValue(Finish, SelectedAssignment.Actual.Finish, Finish.IsEnabled);
            }

            // The save runs with a callback; errors are only logged.
            if (SelectedAssignment.IsChanged())
            {
                new Client<Assignment>().Save(SelectedAssignment, "", (o, e) =>
                {
                    if(e is object)
                        Logger.Send(LogType.Error, "", $"Error Updating Assignment: {e.Message}\n{e.StackTrace}");
                });
            }
        }

        private void DumpAssignmentValues(Selnoto.Classes.Assignment assignment)
        {
            Logger.Send(LogType.Information, "", $"Updating Assignment: Start:{assignment.Actual.Start} Duration={assignment.Actual.Duration} Finish={assignment.Actual.Finish}");
        }

        /// <summary>
        /// Copies the day's notes into the report at RequiredReportIndex and saves them onto that
        /// report's timesheet ID; the placeholder report with an empty ID is updated in memory
        /// only.
        /// </summary>
        private void TimeSheetEditorValueChanged(IDynamicEditorControl sender, Dictionary<string, object> values)
        {
            if (RequiredReportIndex < 0 || RequiredReportIndex >= RequiredReports.Count)
                return;

            var report = RequiredReports[RequiredReportIndex];
            report.Notes = sender.GetValue(sender.ColumnName) as string;
            if (report.ID == Guid.Empty)
                return;

            // Only Notes is set on the timesheet object sent to the save.
            var timesheet = new TimeSheet { Notes = report.Notes }.SetID(report.ID);

            new Client<TimeSheet>().Save(timesheet, "", (o, e) =>
            {
            });
        }

        /// <summary>
        /// Activity lookups are computed against a blank assignment carrying only the employee's
        /// ID, so the choices depend on the employee and not on the selected assignment.
        /// </summary>
        private void Activity_OnDefineLookups(ILookupEditorControl sender)
        {
            var column = sender.ColumnName;
            var assignment = new Selnoto.Classes.Assignment();
            assignment.Employee.ID = Employee.ID;
            sender.LoadLookups(sender.LookupEditorDefinition.Values(column, new[] { assignment }));
        }

        /// <summary>
        /// Task lookups use the same employee-only blank assignment as Activity.
        /// </summary>
        private void Task_OnDefineLookups(ILookupEditorControl sender)
        {
            var column = sender.ColumnName;
            var assignment = new Selnoto.Classes.Assignment();
            assignment.Employee.ID = Employee.ID;

            sender.LoadLookups(sender.LookupEditorDefinition.Values(column, new[] { assignment }));
        }

        /// <summary>
        /// ITP lookups depend on the selected assignment, so its job affects the choices; with no
        /// selection an empty array is passed.
        /// </summary>
        private void ITP_OnDefineLookups(ILookupEditorControl sender)
        {
            var column = sender.ColumnName;
            sender.LoadLookups(sender.LookupEditorDefinition.Values(column, SelectedAssignment is not null ? new[] { SelectedAssignment } : new Assignment[0]));
        }

        /// <summary>
        /// Jumps to the earliest required day.
        /// </summary>
        private void FirstDay_Click(object sender, RoutedEventArgs e)
        {
            RequiredReportIndex = 0;
            GotoCurrentRequiredReport();
        }

        /// <summary>
        /// Changes the picker without triggering its handler, then rebuilds the day view once.
        /// </summary>
        private void SetCurrentDay(DateTime date)
        {
            bProgramaticallyChanging = true;
            DatePicker.SelectedDate = date;
            bProgramaticallyChanging = false;
            ConfigureBookingsList();
        }

        /// <summary>
        /// Moves to the latest required day before the picked date; with required days on the 3rd,
        /// 5th and 9th and the 7th selected it goes to the 5th. Nothing happens when none is
        /// earlier.
        /// </summary>
        private void PrevDay_Click(object sender, RoutedEventArgs e)
        {
            var day = RequiredReports.OrderBy(x => x.Date).LastOrDefault(x => x.Date < DatePicker.SelectedDate);
            if (day != null)
            {
                SetCurrentDay(day.Date);
            }
        }

        /// <summary>
        /// Moves to the earliest required day after the picked date; from the 7th in the example
        /// above it goes to the 9th.
        /// </summary>
        private void NextDay_Click(object sender, RoutedEventArgs e)
        {
            var day = RequiredReports.OrderBy(x => x.Date).FirstOrDefault(x => x.Date > DatePicker.SelectedDate);
            if (day != null)
            {
                SetCurrentDay(day.Date);
            }
        }

        /// <summary>
        /// Jumps to the latest required day.
        /// </summary>
        private void LastDay_Click(object sender, RoutedEventArgs e)
        {
            RequiredReportIndex = RequiredReports.Count - 1;
            GotoCurrentRequiredReport();
        }

        /// <summary>
        /// A date chosen by the user rebuilds the view; programmatic changes are handled by
        /// SetCurrentDay.
        /// </summary>
        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!bProgramaticallyChanging)
            {
                ConfigureBookingsList();
            }
            
        }

        /// <summary>
        /// Rebuilds the whole day view for the picked date: highlighted required days, the four
        /// navigation buttons, the calendar's visible hours, the notes box, a cleared selection and
        /// the enabled state of the screen.
        /// </summary>
        private void ConfigureBookingsList()
        {
            DatePicker.HighlightedDates = RequiredReports.Select(x => new HighlightedDate(x.Date, "Report Required")).ToList();

            // A frozen copy of the icon with its drawing at 20% opacity serves as the disabled
            // image.
            var clone = Lucide.chevron_first.Clone();
            if (clone is DrawingImage dclone)
            {
                if (dclone.Drawing is DrawingGroup gclone)
                {
                    gclone.Opacity = 0.2;
                    clone.Freeze();
                }
            }
            // First and Previous are enabled only after the earliest required date, Next and Last
            // only before the latest, relying on RequiredReports staying sorted by date.
            FirstDay.IsEnabled = RequiredReports.Count > 0 && DatePicker.SelectedDate > RequiredReports[0].Date;
            FirstDay.Content = new Image { Source = FirstDay.IsEnabled ? Lucide.chevron_first : clone };
            clone = Lucide.chevron_first.Clone();
            if (clone is DrawingImage dclone2)
            {
                if (dclone2.Drawing is DrawingGroup gclone)
                {
                    gclone.Opacity = 0.2;
                    clone.Freeze();
                }
            }
            PrevDay.IsEnabled = RequiredReports.Count > 0 && DatePicker.SelectedDate > RequiredReports[0].Date;
            PrevDay.Content = new Image { Source = PrevDay.IsEnabled ? Lucide.chevron_left : clone };
            clone = Lucide.chevron_first.Clone();
            if (clone is DrawingImage dclone3)
            {
                if (dclone3.Drawing is DrawingGroup gclone)
                {
                    gclone.Opacity = 0.2;
                    clone.Freeze();
                }
            }
            NextDay.IsEnabled = RequiredReports.Count > 0 && DatePicker.SelectedDate < RequiredReports[RequiredReports.Count - 1].Date;
            NextDay.Content = new Image { Source = NextDay.IsEnabled ? Lucide.chevron_right : clone };
            clone = Lucide.chevron_first.Clone();
            if (clone is DrawingImage dclone4)
            {
                if (dclone4.Drawing is DrawingGroup gclone)
                {
                    gclone.Opacity = 0.2;
                    clone.Freeze();
                }
            }
            LastDay.IsEnabled = RequiredReports.Count > 0 && DatePicker.SelectedDate < RequiredReports[RequiredReports.Count - 1].Date;
            LastDay.Content = new Image { Source = LastDay.IsEnabled ? Lucide.chevron_last : clone };

            // Updates stay off while the date and the visible hours change and are turned back on
            // once they are set.
            Calendar.DisableUpdate();

            Calendar.SelectedDate = DatePicker.SelectedDate.Value.Date;
            // Base view of 06:00 to 18:00, extended to the current time when viewing today late in
            // the day.
            var viewStart = TimeSpan.FromHours(6);
            var viewFinish = TimeSpan.FromHours(18);
             
            if (DatePicker.SelectedDate.Value == DateTime.Today)
            {
                if (DateTime.Now.TimeOfDay > viewFinish)
                    viewFinish = DateTime.Now.TimeOfDay;
            }

            var notes = "";

            var roster = Calendar.GetRoster(Employee.ID, DatePicker.SelectedDate.Value);
            var blocks = roster?.GetBlocks(DatePicker.SelectedDate.Value, TimeSpan.FromSeconds(0), TimeSpan.FromDays(1));
            if (blocks != null && blocks.Any())
            {
                // The roster can only widen the base view: the earliest of 06:00 and all block
                // starts, and the latest of the finish and all block finishes.
                viewStart = blocks.Aggregate(viewStart, (time, block) => time.Ticks >= block.Start.Ticks ? block.Start : time);

                viewFinish = blocks.Aggregate(viewFinish, (time, block) => time.Ticks <= block.Finish.Ticks ? block.Finish : time);
            }

            // A required day widens the view to its timesheet span and supplies its joined notes;
            // otherwise the stored timesheet for that date, if any, supplies notes and span.
            var required = RequiredReports.FirstOrDefault(x => x.Date.Equals(DatePicker.SelectedDate));
            if (required != null)
            {
                viewStart = viewStart > required.Start ? required.Start : viewStart;
                viewFinish = viewFinish < required.Finish ? required.Finish : viewFinish;

                notes = required.Notes;
            }
            else
            {
                var row = new Client<TimeSheet>()
                    .Query(Filter<TimeSheet>.Where(x => x.Date).IsEqualTo(DatePicker.SelectedDate.Value).And(x => x.Employee.User.ID).IsEqualTo(ClientFactory.UserGuid),
                        Columns.None<TimeSheet>().Add(x => x.Start).Add(x => x.Finish).Add(x => x.Notes))
                    .Rows.FirstOrDefault();
                if (row != null)
                {
                    notes = row.Get<TimeSheet, string>(x => x.Notes);
                    var start = row.Get<TimeSheet, TimeSpan>(x => x.Start);
                    viewStart = viewStart > start ? start : viewStart;

                    var finish = row.Get<TimeSheet, TimeSpan>(x => x.Finish);
                    viewFinish = viewFinish < finish ? finish : viewFinish;

                }
            }

            // Only once the panel is ready is the calendar refreshed for the new date, with
            // updates briefly enabled and then disabled again.
            if (IsReady)
            {
                Calendar.EnableUpdate();
                Calendar.Refresh();
                Calendar.DisableUpdate();
            }

            // The calendar may adjust the window further from its own data for this employee and
            // date.
            Calendar.GetActiveWindow(Employee.ID, DatePicker.SelectedDate.Value, ref viewStart, ref viewFinish);


            // Start and end hours come from viewStart and viewFinish through Floor and Ceiling
            // with a one-hour step.
            Calendar.StartHour = viewStart.Floor(TimeSpan.FromHours(1)).Hours;
            Calendar.EndHour = viewFinish.Ceiling(TimeSpan.FromHours(1)).Hours;

            Calendar.EnableUpdate();

            Notes.Value = notes;

            // Any previous selection is cleared, so the assignment editors start disabled.
            SelectAssignment(null);

            // Days without a required report are shown read-only.
            EnableScreen(required != null);
        }

        /// <summary>
        /// Assignment editors need both an editable day and a selected assignment; the notes box,
        /// import, tracker, confirm button and calendar depend on the day alone.
        /// </summary>
        private void EnableScreen(bool enabled)
        {
            Title.IsEnabled = enabled && SelectedAssignment != null;
            ActivityNotes.IsEnabled = enabled && SelectedAssignment != null;
            Start.IsEnabled = enabled && SelectedAssignment != null;
            Duration.IsEnabled = enabled && SelectedAssignment != null;
            Finish.IsEnabled = enabled && SelectedAssignment != null;
            Kanban.IsEnabled = enabled && SelectedAssignment != null;
            ITP.IsEnabled = enabled && SelectedAssignment != null;
            Job.IsEnabled = enabled && SelectedAssignment != null;
            Activity.IsEnabled = enabled && SelectedAssignment != null;
            Notes.IsEnabled = enabled;
            ProcessWindowTrackers.IsEnabled = enabled;
            ImportEmails.IsEnabled = enabled;
            ConfirmTimesheet.IsEnabled = enabled;
            Calendar.IsEnabled = enabled;
        }

        private void Splitpanel_OnChanged(object sender, DynamicSplitPanelSettings e)
        {
            _settings.ActivityColumnWidth = e.AnchorWidth;
            new UserConfiguration<DailyActivityScreenSettings>().Save(_settings);
        }

        /// <summary>
        /// Confirms the selected day's timesheets after two checks. Overlap uses strict
        /// comparisons, so 09:00 to 10:00 and 09:30 to 11:00 clash while 09:00 to 10:00 and 10:00
        /// to 11:00 do not. When the security token is allowed, every assignment must also have an
        /// activity.
        /// </summary>
        private void ConfirmTimesheet_Click(object sender, RoutedEventArgs e)
        {
            var hasClashes = false;
            var requireActivityCodes = false;
            var assignments = Calendar.GetAssignments(Employee.ID, Calendar.SelectedDate);
            
            foreach (var row in assignments)
            {
                hasClashes = hasClashes || assignments.Any(x => x.ID != row.ID && x.Date == row.Date && x.Actual.Finish > row.Actual.Start && x.Actual.Start < row.Actual.Finish);
            }
            if (Security.IsAllowed<Selnoto.Classes.RequireActivityCodesOnDailyReports>())
            {
                requireActivityCodes = assignments.Any(x => x.Activity.ID == Guid.Empty);
            }

            if (hasClashes)
            {
                MessageBox
                    .Show("This report contains overlapping blocks!\n\nPlease correct before confirming this timesheet.");
                return;
            }

            if(requireActivityCodes)
            {
                MessageBox
                    .Show("All Daily Report entries must have a valid Activity Code!\n\nPlease correct before confirming this timesheet.");
                return;
            }

            if (MessageBox
                    .Show("Confirming your timesheet will prevent you from making any further changes or additions.\n\nAre you sure you want to do this?",
                        "Confirm TimeSheet", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                using (new WaitCursor())
                {
                    // Fetches every timesheet for this employee on the selected date, with only ID
                    // and Confirmed, and stamps them all with the current time in one save.
                    var timesheets = new Client<TimeSheet>().Query(
                        Filter<TimeSheet>.Where(x => x.Employee.ID).IsEqualTo(Employee.ID)
                        .And(x => x.Date).IsEqualTo(Calendar.SelectedDate),
                        Columns.None<TimeSheet>()
                        .Add(x => x.ID)
                        .Add(x => x.Confirmed),
                        null, null).Rows.Select(r => r.ToObject<TimeSheet>()).ToArray();

                    for (var i = 0; i < timesheets.Length; i++)
                    {
                        timesheets[i].Confirmed = DateTime.Now;
                    }
                    new Client<TimeSheet>().Save(timesheets, "Confirmed by Daily Activity Report");
                    // The confirmed day leaves the required list, so it is no longer highlighted
                    // or reachable with the navigation buttons.
                    RequiredReports.RemoveAll(x => x.Date.Equals(Calendar.SelectedDate));

                    // When no required days remain, a placeholder for today is added and the
                    // confirm controls hidden, keeping RequiredReports non-empty for
                    // GotoCurrentRequiredReport.
                    if (!RequiredReports.Any())
                    {
                        var start = TimeSpan.FromSeconds(0);
                        var finish = TimeSpan.FromDays(1);
                        var roster = Calendar.GetRoster(Employee.ID, DatePicker.SelectedDate.Value);
                        var blocks = roster?.GetBlocks(DatePicker.SelectedDate.Value, start, finish);
                        if (blocks != null && blocks.Any())
                        {
                            start = blocks.Aggregate(start, (time, block) => time.Ticks >= block.Start.Ticks ? block.Start : time);
                            finish = blocks.Aggregate(finish, (time, block) => time.Ticks <= block.Finish.Ticks ? block.Finish : time);
                        }
                        RequiredReports.Add(new RequiredReport(Guid.Empty, DateTime.Today, start, finish, ""));
                        ConfirmDock.Visibility = Visibility.Collapsed;
                    }

                    // Moves to the report now at the current index, which after the removal is the
                    // next required day, clamped to the last one.
                    GotoCurrentRequiredReport();

                    OnTimeSheetConfirmed?.Invoke(new TimeSheetConfirmedArgs { Date = Calendar.SelectedDate });
                }
            }
        }

        /// <summary>
        /// Clamps the index to the last report before using it; with three reports left an index of
        /// 3 becomes 2. It relies on RequiredReports holding at least one entry, which Setup and
        /// ConfirmTimesheet_Click keep.
        /// </summary>
        private void GotoCurrentRequiredReport()
        {
            if (RequiredReportIndex >= RequiredReports.Count)
            {
                RequiredReportIndex = RequiredReports.Count - 1;
            }

            SetCurrentDay(RequiredReports[RequiredReportIndex].Date);

        }

        #endregion

        #region "Kanban"

        /// <summary>
        /// Reloads the task list for the given status, or for the current one when none is passed.
        /// Only open, unclosed tasks where the signed-in user is a subscriber and assignee are
        /// shown, and private ones only unless public tasks are enabled.
        /// </summary>
        private void LoadKanbans(KanbanStatus? category = null)
        {
            if (category.HasValue)
                _taskcategory = category.Value;

            // Clears the list at once, since the query below fills it later in its callback.
            Tasks.ItemsSource = null;

            Filter<KanbanSubscriber> tasks = Filter<KanbanSubscriber>.Where(x => x.Kanban.Closed).IsEqualTo(DateTime.MinValue)
                .And(x => x.Kanban.Status).IsEqualTo(_taskcategory);

            if (ShowPublicTasks.IsChecked != true)
                tasks = tasks.And(x => x.Kanban.Private).IsEqualTo(true);

            tasks = tasks.And(x => x.Employee.User.ID).IsEqualTo(ClientFactory.UserGuid);
            tasks = tasks.And(x => x.Assignee).IsEqualTo(true);
            

            new Client<KanbanSubscriber>().Query(tasks,
                Columns.None<KanbanSubscriber>()
                .Add(x => x.Kanban.ID)
                .Add(x => x.Kanban.DueDate)
                .Add(x => x.Kanban.Completed)
                .Add(x => x.Kanban.Description)
                .Add(x => x.Kanban.Summary)
                .Add(x => x.Kanban.Status)
                .Add(x => x.Kanban.Employee.ID)
                .Add(x => x.Kanban.Employee.User.ID)
                .Add(x => x.Kanban.Employee.Name)
                .Add(x => x.Kanban.Manager.ID)
                .Add(x => x.Kanban.Manager.User.ID)
                .Add(x => x.Kanban.Manager.Name)
                .Add(x => x.Kanban.Notes)
                .Add(x => x.Kanban.Title)
                .Add(x => x.Kanban.Job.ID)
                .Add(x => x.Kanban.Job.JobNumber)
                .Add(x => x.Kanban.Job.Name)
                .Add(x => x.Kanban.Type.Code)
                .Add(x => x.Kanban.Number),
                new SortOrder<KanbanSubscriber>(x => x.Kanban.DueDate, SortDirection.Ascending), CoreRange.All,
                (kanbans, error) =>
                {
                    // The query result comes back through a callback, so the list is filled
                    // through the dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        foreach (var column in kanbans.Columns)
                        {
                            // Columns are loaded through the subscriber as "Kanban.X"; stripping
                            // the prefix lets each row convert directly into a Kanban.
                            column.ColumnName = column.ColumnName.Replace("Kanban.", "");
                        }
                        Tasks.ItemsSource = kanbans.Rows.Select(x => x.ToObject<Kanban>());
                    });

                });
        }

        /// <summary>
        /// Each status button loads its list and moves the section headers in the grid, so headers
        /// up to the selected one sit in the upper rows and the rest in rows 6 to 8. For example
        /// Waiting puts Current in row 2, Waiting in row 3 and Closed in row 8.
        /// </summary>
        private void OpenTasks_Click(object sender, RoutedEventArgs e)
        {
            LoadKanbans(KanbanStatus.Open);
            CurrentTasks.SetValue(Grid.RowProperty, 6);
            WaitingTasks.SetValue(Grid.RowProperty, 7);
            ClosedTasks.SetValue(Grid.RowProperty, 8);
        }

        private void CurrentTasks_Click(object sender, RoutedEventArgs e)
        {
            LoadKanbans(KanbanStatus.Current);
            CurrentTasks.SetValue(Grid.RowProperty, 2);
            WaitingTasks.SetValue(Grid.RowProperty, 7);
            ClosedTasks.SetValue(Grid.RowProperty, 8);
        }

        private void WaitingTasks_Click(object sender, RoutedEventArgs e)
        {
            LoadKanbans(KanbanStatus.Waiting);
            CurrentTasks.SetValue(Grid.RowProperty, 2);
            WaitingTasks.SetValue(Grid.RowProperty, 3);
            ClosedTasks.SetValue(Grid.RowProperty, 8);
        }

        private void ClosedTasks_Click(object sender, RoutedEventArgs e)
        {
            LoadKanbans(KanbanStatus.Completed);
            CurrentTasks.SetValue(Grid.RowProperty, 2);
            WaitingTasks.SetValue(Grid.RowProperty, 3);
            ClosedTasks.SetValue(Grid.RowProperty, 4);
        }

        /// <summary>
        /// Mouse position at the last left press in the task list, used to tell a drag from a
        /// click.
        /// </summary>
        private Point startPoint;

        private void Tasks_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            startPoint = e.GetPosition(null);
        }

        /// <summary>
        /// Walks up the visual tree from current and returns the first element of type T, or null
        /// when the root is reached; an exception is logged and also gives null.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            try
            {
                do
                {
                    if (current is T t)
                    {
                        return t;
                    }
                    current = VisualTreeHelper.GetParent(current);
                }
                while (current is object);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
            }
            return null;
        }

        /// <summary>
        /// A drag starts once the pointer has moved further than the system drag distance with the
        /// left button held, carrying the selected task under the "Selnoto.Classes.Kanban" format.
        /// </summary>
        private void Tasks_MouseMove(object sender, MouseEventArgs e)
        {
            Point mousePos = e.GetPosition(null);
            Vector diff = startPoint - mousePos;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Get the dragged ListView
                    ListView listView = sender as ListView;
                    DependencyObject? listViewItem = (DependencyObject)e.OriginalSource;

                    // Find the data behind the ListViewItem
                    Kanban draggedItem = listView.SelectedItem as Kanban;
                    if (draggedItem != null)
                    {
                        // Initialize the drag & drop operation
                        DataObject dragData = new DataObject("Selnoto.Classes.Kanban", draggedItem);
                        DragDrop.DoDragDrop(listViewItem, dragData, DragDropEffects.Move);
                    }
                }
            }
        }

        /// <summary>
        /// A new task is private, open, and has the current employee as both employee and manager;
        /// it is saved only if the edit dialog is accepted.
        /// </summary>
        private void NewTask_Click(object sender, RoutedEventArgs e)
        {
            var kanban = new Kanban();
            kanban.Employee.ID = Employee.ID;
            kanban.Manager.ID = Employee.ID;
            kanban.Private = true;
            kanban.Status = KanbanStatus.Open;

            var grid = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), typeof(Kanban));
            if (grid.EditItems(new[] { kanban }))
            {
                using (new WaitCursor())
                {
                    new Client<Kanban>().Save(kanban, "Created from Daily Report screen");
                    LoadKanbans();
                }
            }
        }

        /// <summary>
        /// Persists the toggle and reloads the list, except while Setup is applying the saved
        /// value.
        /// </summary>
        private void ShowPublicTasks_Checked(object sender, RoutedEventArgs e)
        {
            if (bLoadingSettings) return;
            
            _settings.ShowPublicTasks = ShowPublicTasks.IsChecked.GetValueOrDefault();
            new UserConfiguration<DailyActivityScreenSettings>().Save(_settings);
            LoadKanbans();
        }

        /// <summary>
        /// Reloads the list only when the edit dialog is accepted.
        /// </summary>
        private void Tasks_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListView list) return;

            if (list.SelectedItem is not Kanban task) return;

            kg ??= new KanbanGrid();
            if (kg.EditItems(new[] { task }))
            {
                LoadKanbans();
            }
        }

        /// <summary>
        /// Rebuilds the menu each time it opens, offering moves to every status except the one
        /// shown, plus a due-date item. The move items are kept in fields so MoveTask_Click can
        /// tell them apart by reference.
        /// </summary>
        private void TaskMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var task = (sender as Border)?.Tag as Kanban;
            var menu = (sender as Border)?.ContextMenu;

            menu.Items.Clear();

            if(_taskcategory != (KanbanStatus.Open))
            {
                MoveToOpen = CreateTaskMenu(menu, "Move To [Open Tasks]", task, MoveTask_Click);
            }
            if (_taskcategory != (KanbanStatus.Current))
            {
                MoveToCurrent = CreateTaskMenu(menu, "Move To [Tasks In Progress]", task, MoveTask_Click);
            }
            else
                menu.Items.Add(new Separator());
            if (_taskcategory != (KanbanStatus.Waiting))
            {
                MoveToWaiting = CreateTaskMenu(menu, "Move To [Waiting For Others]", task, MoveTask_Click);
            }
            else
                menu.Items.Add(new Separator());
            if (_taskcategory != (KanbanStatus.Completed))
            {
                MoveToComplete = CreateTaskMenu(menu, "Move To [Completed Tasks]", task, MoveTask_Click);
            }

            menu.Items.Add(new Separator());
            CreateTaskMenu(menu, "Change Due Date", task, ChangeKanbanDueDate_Click);

        }

        /// <summary>
        /// The task travels in the item's Tag so the click handlers can find it.
        /// </summary>
        private MenuItem CreateTaskMenu(ContextMenu menu, string header, Kanban kanban, RoutedEventHandler action)
        {
            var item = new MenuItem { Header = header, Tag = kanban };
            item.Click += action;
            menu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// The move items from the last menu opening; a status left out of that menu keeps its item
        /// from an earlier opening.
        /// </summary>
        MenuItem MoveToComplete, MoveToCurrent, MoveToOpen, MoveToWaiting;

        /// <summary>
        /// Saves the new due date only when the date dialog is accepted, then reloads the list.
        /// </summary>
        private void ChangeKanbanDueDate_Click(object sender, RoutedEventArgs e)
        {
            
            var task = ((sender as MenuItem))?.Tag as Kanban;
            var duedate = task.DueDate;
            if(ObmeLor.WPF.DateEdit.Execute("Change Due Date", ref duedate))
            {
                task.DueDate = duedate;
                new Client<Kanban>().Save(task, "");
                LoadKanbans();
            }
        }

        /// <summary>
        /// Maps the clicked item back to a status by reference; an item matching none of the three
        /// fields maps to Open. The task is saved and the list reloaded, which removes it from the
        /// current view.
        /// </summary>
        private void MoveTask_Click(object sender, RoutedEventArgs e)
        {
            var task = (sender as MenuItem)?.Tag as Kanban;
            if (task is null) return;

            var status = sender == MoveToComplete ? KanbanStatus.Completed : sender == MoveToWaiting ? KanbanStatus.Waiting : sender == MoveToCurrent ? KanbanStatus.Current : KanbanStatus.Open;
            task.Status = status;

            new Client<Kanban>().Save(task, "");

            LoadKanbans();
        }

        /// <summary>
        /// Marks the calendar's edit request as handled, so assignments are edited in this screen's
        /// own panel.
        /// </summary>
        private void Assignments_OnItemEditing(object sender, ICalendarHandledEventArgs args)
        {
            args.Status = CalendarHandledStatus.Handled;
        }
        #endregion

        /// <summary>
        /// Position in RequiredReports of the day being shown; First and Last set it, and
        /// TimeSheetEditorValueChanged writes notes to the report at this position.
        /// </summary>
        int RequiredReportIndex;

        /// <summary>
        /// The assignment bound to the editors; every editor handler checks it for null before use.
        /// </summary>
        Assignment? SelectedAssignment;

        AssignmentModel? copiedAssignment;
    }
}
