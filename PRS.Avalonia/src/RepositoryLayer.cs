/*
 * Builds filtered, cached data models over one shared IModelHost for the employee linked to
 * ClientFactory.UserGuid, and drives that employee's clock-on and clock-off flow for time sheets
 * and assignments. Each model gets its filter as a lambda, so values such as Me.ID and
 * DateTime.Today are read when the model runs the filter, not at construction. Me refreshes
 * MeModel and throws when no employee matches, so every filter that uses it depends on that
 * lookup. Time-sheet and assignment methods stamp times rounded down to the minute, save, then
 * raise property changes so bound views re-read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Avalonia;
using ObmeLor.Clients;
using ObmeLor.Avalonia.Platform;

namespace PRS.Avalonia
{
    public partial class RepositoryLayer : ObservableObject
    {
        /// <summary>
        /// The toolkit generates a public Data property from this field, with change notification.
        /// </summary>
        [ObservableProperty]
        private IModelHost _data;
        
        /// <summary>
        /// All three models hold only today's records for Me: open time sheets (no finish),
        /// assignments started but not completed, and assignments booked but not yet started.
        /// </summary>
        private readonly TimeSheetModel _currentTimeSheets;
        private readonly AssignmentModel _currentAssignments;
        private readonly AssignmentModel _bookedAssignments;

        /// <summary>
        /// Without an id the name is the lower-cased type name, e.g. "jobshell"; with an id the
        /// case is kept, e.g. "JobShell.{guid}".
        /// </summary>
        private string DefaultCacheFileName<T>(Guid? id = null) where T : IShell
        {
            return id is null ? typeof(T).Name.ToLower() : $"{typeof(T).Name}.{id}";
        }

        /// <summary>
        /// Guid.Empty means no assignment is current; only create, start and close change this.
        /// </summary>
        private Guid _currentAssignmentID = Guid.Empty;

        public RepositoryLayer(IModelHost data)
        {
            Data = data;

            /*
             * Cached values
             */
            
            CompanyInformation = new CompanyInformationModel(Data, () => new Filter<CompanyInformation>().All());
            MeModel = new EmployeeDetailModel(Data, () => Filter<Employee>.Where(x => x.User.ID).IsEqualTo(ClientFactory.UserGuid));
            MyAlerts = new EmployeeAlertModel(Data, () => Filter<EmployeeAlert>.Where(x => x.Employee.User.ID).IsEqualTo(ClientFactory.UserGuid));
            // A Closed value of DateTime.MinValue counts as still open, so only open notifications
            // load.
            MyNotifications = new NotificationModel(Data, () => Filter<Notification>.Where(x => x.Employee.User.ID).IsEqualTo(ClientFactory.UserGuid).And(x => x.Closed).IsEqualTo(DateTime.MinValue));
            MyQualifications = new EmployeeQualificationModel(Data, () => Filter<EmployeeQualification>.Where(x => x.Employee.User.ID).IsEqualTo(ClientFactory.UserGuid));
            MyTasks = TaskModel();
            MyActivities = Activities();
            
            // JobFilter is passed as a method group, so the permission check runs each time the
            // model builds its filter.
            Jobs = new JobModel(Data, JobFilter, () => DefaultCacheFileName<JobShell>());
            ManufacturingFactories = new ManufacturingFactoryModel(Data, () => new Filter<ManufacturingFactory>().All(), () => DefaultCacheFileName<ManufacturingFactoryShell>());
            GeoFences = new GeoFenceModel(Data, () => Filter.All<GeoFence>(), () => DefaultCacheFileName<GeoFenceShell>());

            // Me.ID sits inside the lambda, so the employee lookup happens at refresh time and
            // throws there if none exists.
            _currentTimeSheets = new(Data, () => Filter<TimeSheet>.Where(x => x.Date).IsEqualTo(DateTime.Today).And(x => x.Finish).IsEqualTo(TimeSpan.Zero).And(x => x.Employee.ID).IsEqualTo(Me.ID));
            _currentAssignments = new(Data, () => Filter<Assignment>.Where(x => x.Date).IsEqualTo(DateTime.Today).And(x => x.Actual.Start).IsNotEqualTo(TimeSpan.Zero).And(x => x.Completed).IsEqualTo(DateTime.MinValue).And(x => x.Employee.ID).IsEqualTo(Me.ID));
            _bookedAssignments = new(Data, () => Filter<Assignment>.Where(x => x.Date).IsEqualTo(DateTime.Today).And(x => x.Actual.Start).IsEqualTo(TimeSpan.Zero).And(x => x.Completed).IsEqualTo(DateTime.MinValue).And(x => x.Employee.ID).IsEqualTo(Me.ID));
        }

        /*
         * Cached values
         */

        public CompanyInformationModel CompanyInformation { get; private set; }
        
        public EmployeeDetailModel MeModel { get; private set; }
        
        public EmployeeDetailShell? MaybeMe
        {
            get
            {
                // The employee model is refreshed on every read of this property before its first
                // item is taken.
                MeModel.Refresh(false);
                return MeModel.FirstOrDefault();
            }
        }
       
        /// <summary>
        /// Callers that need an employee use this instead of MaybeMe; the exception surfaces from
        /// any filter lambda that reads Me.ID.
        /// </summary>
        public EmployeeDetailShell Me => MaybeMe ?? throw new Exception("Invalid employee");

        public EmployeeAlertModel MyAlerts { get; private set; }
        
        public KanbanModel MyTasks { get; private set; }

        public NotificationModel MyNotifications { get; private set; }

        public EmployeeQualificationModel MyQualifications { get; private set; }

        public ActivityModel MyActivities { get; private set; }

        public JobModel Jobs { get; private set; }

        public ManufacturingFactoryModel ManufacturingFactories { get; private set; }

        public GeoFenceModel GeoFences { get; private set; }

        /// <summary>
        /// Returns kanbans the employee subscribes to that are either not completed or were
        /// completed on or after seven days ago. If today is the 10th, tasks completed on the 3rd
        /// still load. Each call builds a new model.
        /// </summary>
        public KanbanModel TaskModel()
        {
            return new KanbanModel(Data,
                () => Filter<Kanban>.Where(x => x.ID).InQuery(FilterBuilder.IsEqualTo<KanbanSubscriber, Guid>(x => x.Employee.ID, Me.ID), x => x.Kanban.ID).And(
                    Filter<Kanban>.Where(x => x.Status).IsNotEqualTo(KanbanStatus.Completed).Or(x => x.Completed).IsGreaterThanOrEqualTo(DateTime.Today.AddDays(-7))), () => DefaultCacheFileName<KanbanShell>());
        }

        /// <summary>
        /// Both branches keep only jobs with no completion date and an active status. Without
        /// CanViewAllJobs the list narrows further to jobs where the employee has a JobEmployee
        /// row.
        /// </summary>
        public Filter<Job> JobFilter()
        {
            if (!Security.IsAllowed<CanViewAllJobs>())
            {
                return Filter<Job>.Where(x => x.Completed).IsEqualTo(DateTime.MinValue).And(x => x.JobStatus.Active).IsEqualTo(true)
                    .And(x => x.ID)
                    .InQuery(
                        Filter<JobEmployee>.Where(x => x.Employee.ID).IsEqualTo(Me.ID),
                        x => x.Job.ID);
            }
                
            return Filter<Job>.Where(x => x.Completed).IsEqualTo(DateTime.MinValue).And(x => x.JobStatus.Active).IsEqualTo(true);
        }
        
        public ActivityModel Activities()
        {
            // A new, uncached model instance is returned on every call.
            return new ActivityModel(Data, () => Filter<EmployeeActivity>.Where(x => x.Employee.ID).IsEqualTo(Me.ID), () => DefaultCacheFileName<ActivityShell>());
        }


        public DigitalFormModel DigitalForms()
        {
            // Forms must be assigned to the employee, be active themselves, and have at least one
            // active layout.
            return new DigitalFormModel(Data,
                () => Filter<DigitalForm>.Where(x => x.ID).InQuery(FilterBuilder.IsEqualTo<EmployeeDigitalForm, Guid>(x => x.Employee.ID, Me.ID), x => x.Form.ID).And(x => x.Active).IsEqualTo(true).And(x => x.ID)
                    .InQuery(FilterBuilder.IsEqualTo<DigitalFormLayout, bool>(x => x.Active, true), x => x.Form.ID),
                () => DefaultCacheFileName<DigitalFormShell>());
        }

        #region Employees
        public EmployeeModel Employees()
        {
            return new EmployeeModel(Data, LookupFactory.DefineFilter<Employee>, () => DefaultCacheFileName<EmployeeShell>());
        }
        #endregion
        
        #region TimeSheet
        /// <summary>
        /// Null when the employee has no open time sheet today.
        /// </summary>
        public TimeSheetShell? CurrentTimeSheet => _currentTimeSheets.FirstOrDefault();

        public async Task RefreshCurrentTimeSheet()
        {
            await _currentTimeSheets.RefreshAsync();
            OnPropertyChanged(nameof(CurrentTimeSheet));
        }

        /// <summary>
        /// Defaults are set before populate runs, so populate can override them. Times drop
        /// seconds: 09:41:37 gives 581 minutes, so 09:41. The item is committed before saving so
        /// the save includes it.
        /// </summary>
        public async Task CreateTimeSheetAsync(Action<TimeSheetShell> populate)
        {
            var ts = _currentTimeSheets.CreateItem();
            ts.Date = DateTime.Today;
            ts.ActualStart = TimeSpan.FromMinutes(Math.Floor(DateTime.Now.TimeOfDay.TotalMinutes));
            ts.EmployeeID = Me.ID;
            ts.SoftwareVersion = PlatformTools.AppVersion.InstalledVersionNumber();
            populate(ts);
            _currentTimeSheets.CommitItem(ts);
            await _currentTimeSheets.SaveAsync("Clocked on from Mobile App");
            OnPropertyChanged(nameof(CurrentTimeSheet));
        }

        public async Task UpdateTimeSheetAsync(Action<TimeSheetShell> customise)
        {
            var ts = CurrentTimeSheet;
            // Nothing is saved when no time sheet is open.
            if (ts is null) return;
            customise(ts);
            await _currentTimeSheets.SaveAsync("Updated from Mobile App");
            OnPropertyChanged(nameof(CurrentTimeSheet));
        }

        public async Task CloseTimeSheetAsync(Action<TimeSheetShell> customise)
        {
            var ts = CurrentTimeSheet;
            if (ts is null) return;
            // The finish is stamped before customise runs, so customise may change it.
            ts.ActualFinish = TimeSpan.FromMinutes(Math.Floor(DateTime.Now.TimeOfDay.TotalMinutes));

            customise(ts);
            await _currentTimeSheets.SaveAsync("Clocked off from Mobile App");
            // Reset runs only after the save has finished.
            _currentTimeSheets.Reset();
            OnPropertyChanged(nameof(CurrentTimeSheet));
        }
        #endregion
        
        #region Assignments
        // Only valid if we have something other than the default Guid
        public AssignmentShell? CurrentAssignment => _currentAssignmentID == Guid.Empty ? null : _currentAssignments.FirstOrDefault(x => x.ID == _currentAssignmentID);

        /// <summary>
        /// Extends the current assignment's finish to now when now is later. With a finish of 10:05
        /// (605) and now 10:12 (612), the finish becomes 10:12 and is saved. A null finish counts
        /// as 0.
        /// </summary>
        public async Task RefreshCurrentAssignmentAsync()
        {
            var ca = CurrentAssignment;
            if (ca is not null)
            {
                var nowMins = (int)Math.Floor(DateTime.Now.TimeOfDay.TotalMinutes);
                var caFinMins = (int)Math.Floor(ca.ActualFinish?.TotalMinutes ?? 0);
                if (nowMins > caFinMins)
                {
                    ca.ActualFinish = TimeSpan.FromMinutes(nowMins);
                    await _currentAssignments.SaveAsync("");
                }
            }
            // The reload runs whether or not anything was saved.
            await _currentAssignments.RefreshAsync();
            OnPropertyChanged(nameof(CurrentAssignment));
        }

        public async Task CreateAssignmentAsync(Action<AssignmentShell> populate)
        {
            var assShell = _currentAssignments.CreateItem();
            assShell.Date = DateTime.Today;
            assShell.ActualStart = TimeSpan.FromMinutes(Math.Floor(DateTime.Now.TimeOfDay.TotalMinutes));
            // Start and finish are equal, so a new assignment begins with zero length and
            // RefreshCurrentAssignmentAsync extends it.
            assShell.ActualFinish = assShell.ActualStart;
            assShell.EmployeeID = Me.ID;
            populate(assShell);
            _currentAssignments.CommitItem(assShell);
            await _currentAssignments.SaveAsync("Clocked on from Mobile App");
            // The ID is recorded only after the save, so CurrentAssignment stays null until then.
            _currentAssignmentID = assShell.ID;
            OnPropertyChanged(nameof(CurrentAssignment));
        }

        public async Task CloseAssignmentAsync()
        {
            var ca = CurrentAssignment;
            if (ca is null) return;
            ca.ActualFinish = TimeSpan.FromMinutes(Math.Floor(DateTime.Now.TimeOfDay.TotalMinutes));
            // Setting Completed takes the assignment out of the current-assignments filter on its
            // next load.
            ca.Completed = DateTime.Now;
            await _currentAssignments.SaveAsync("Clocked off from Mobile App");
            _currentAssignments.Reset();
            _currentAssignmentID = Guid.Empty;
            OnPropertyChanged(nameof(CurrentAssignment));
        }


        /// <summary>
        /// Items reflect the last refresh of the booked model.
        /// </summary>
        public IEnumerable<AssignmentShell> BookedAssignments => _bookedAssignments.Items;

        public async Task RefreshBookedAssignmentsAsync()
        {
            await _bookedAssignments.RefreshAsync();
            OnPropertyChanged(nameof(BookedAssignments));
        }
        
        /// <summary>
        /// A non-zero start moves the assignment from the booked filter into the current filter. It
        /// is saved through the booked model that holds it, then both models reload so
        /// CurrentAssignment can find it by ID in the current list.
        /// </summary>
        public async Task StartBookedAssignmentAsync(AssignmentShell booked, Action<AssignmentShell>? populate = null)
        {
            var now = TimeSpan.FromMinutes(Math.Floor(DateTime.Now.TimeOfDay.TotalMinutes));
            booked.ActualStart = now;
            booked.ActualFinish = now;
            // Runs after the start and finish are set, so populate may override them.
            populate?.Invoke(booked);
            await _bookedAssignments.SaveAsync("Started booked assignment from Mobile App");
            _currentAssignmentID = booked.ID;
            await _bookedAssignments.RefreshAsync();
            await _currentAssignments.RefreshAsync();
            OnPropertyChanged(nameof(BookedAssignments));
            OnPropertyChanged(nameof(CurrentAssignment));
        }

        #endregion
    }
}
