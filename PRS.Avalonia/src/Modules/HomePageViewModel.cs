/*
 * Runs the mobile home page: it builds the grid of app modules, follows the device's GPS fixes to
 * find the job geofence and street address it is in, and clocks the user on or off by writing time
 * sheets and assignments. OnActivated subscribes to the geolocation events, starts a one-second
 * timer that re-raises HasValidFix, and starts the location wait if the user is not clocked on.
 * Each fix goes through DoLocationChanged, which updates CurrentLocation, the fix count and
 * CurrentJob, and starts a reverse-geocode lookup. OnRefresh reloads the repositories and locks
 * modules when qualifications have lapsed. ClockOn runs WaitForLocationAsync and HasValidFix
 * before it writes anything, and _clockingOn holds off both re-entry and refresh until
 * FinishClockOn.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using Selnoto.Classes;
using Selnoto.Classes.SecurityDescriptors;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;
using PRS.Avalonia.Components;
using PRS.Avalonia.Login;
using PRS.Avalonia.Modules.MyHR;
using PRS.Avalonia.Settings;
using BRIVOTO.Avalonia.Settings;
using BRIVOTO.Avalonia.Modules;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules;

public partial class HomePageViewModel : ViewModelBase
{
    #region Home menu
    
    /// <summary>
    /// Kept so that later code can reach these modules: OnRefresh sets the HR and notification
    /// alert counts, and OnActivated sets the update module's title and visibility.
    /// </summary>
    private readonly AvaloniaModule _hr;
    private readonly AvaloniaModule _notifications;
    private readonly AvaloniaModule _update;
    
    [ObservableProperty]
    private AvaloniaModuleCollection _modules;
    
    /// <summary>
    /// The one field behind both ClockOnVisible and SplashVisible, which are inverses of each
    /// other.
    /// </summary>
    private bool _clockOnVisible;

    /// <summary>
    /// Computed from the repository, so nothing raises a change for it on its own; OnRefresh and
    /// FinishClockOn raise it by hand after the time sheet may have changed.
    /// </summary>
    public bool IsClockedOn => Repositories.CurrentTimeSheet is not null;
    
    // Doubles as the "getting locations" flag too: while the clock-on wait
    // loop is running, non-null text means the splash page covers the view
    // with the status, and it stays until it returns (see IsBusy).
    [ObservableProperty]
    private string? _busyMessage;

    public bool IsBusy => BusyMessage is not null;

    partial void OnBusyMessageChanged(string? value) => OnPropertyChanged(nameof(IsBusy));

    /// <summary>
    /// The wait loop picks between these: GettingLocation for the first FreshFixWait with no fix,
    /// StillLooking after that, and RetrievingAddress once a fix is in but no address is yet.
    /// </summary>
    private const string GettingLocation = "Getting your location...";
    private const string StillLooking = "Still looking for a GPS signal...";
    private const string RetrievingAddress = "Retrieving address...";

    /// <summary>
    /// Dispatcher.UIThread.Invoke puts the assignment on the UI thread, so the wait loop and its
    /// finally block can call this after an await.
    /// </summary>
    private void ShowBusy(string? message) =>
        Dispatcher.UIThread.Invoke(() => BusyMessage = message); 
    
    [ObservableProperty]
    private GeoPoint? _currentLocation;

    /// <summary>
    /// Needs a fix and a place to name: a geofence that contains the point or is near it (see
    /// GetGeoFence), or a resolved address taken within AddressReuseKm of it.
    /// </summary>
    public bool LocationReady => CurrentLocation is not null &&
                                 (GetGeoFence() is not null || HasAddressFor(CurrentLocation));

    /// <summary>
    /// Checked again on every read, so a change of permission takes effect with no restart.
    /// </summary>
    private static bool CanBypassLocation => Security.IsAllowed<CanBypassGPSClockIn>();

    /// <summary>
    /// Depends on the clock as well as on the fix, because the fix ages; the one-second _fixTimer
    /// re-raises it so bound controls follow the age. A bypass user passes even with no location at
    /// all.
    /// </summary>
    public bool HasValidFix => CanBypassLocation || (CurrentLocation is not null &&
                              DateTimeOffset.UtcNow - PlatformTools.Geolocation.LastFixTaken <= DefaultGeolocation.MaxFixAge);
    
    // Capped at FreshFixWait: the device's last known fix is normally minutes
    // old, and if it can't move because it's inside a building we'd go nowhere.
    private static readonly TimeSpan FreshFixWait = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The scan interval used only while WaitForLocationAsync runs; the caller's interval is put
    /// back in its finally block.
    /// </summary>
    private static readonly TimeSpan ScanWhileWaiting = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The hard limit on the wait loop. Once 45 seconds have passed it returns false and the
    /// clock-on is refused.
    /// </summary>
    private static readonly TimeSpan MaxLocationWait = TimeSpan.FromSeconds(45);

    // Dismissed while the busy page is up, which keeps the wait loop from
    // calling for another try behind the user's back.
    private bool _waitDismissed;

    // Ticks through the waiting stage, so a stuck fix shows up to the user
    // instead of sitting silent behind a spinner.
    private DispatcherTimer? _fixTimer;
    /// <summary>
    /// Counts the non-null fixes seen by DoLocationChanged. WaitForLocationAsync compares it with
    /// its minimumFix argument; the default of 0 is met by any count.
    /// </summary>
    private int _fixSequence;

    /// <summary>
    /// Both values are in milliseconds, copied from the geolocation timer event; a two-second scan
    /// gap shows as 2000.
    /// </summary>
    [ObservableProperty]
    private double _gpsFrequency;
    [ObservableProperty]
    private double _gpsRemaining;

    /// <summary>
    /// Handler for the geolocation TimerChanged event. It is attached in OnActivated and removed in
    /// OnDeactivated.
    /// </summary>
    private void TimerChanged(object? sender, GeoLocationTimerArgs e)
    {
        GpsFrequency = e.Frequency.TotalMilliseconds;
        GpsRemaining = e.Remaining.TotalMilliseconds;
    }

    /// <summary>
    /// Setting the flag makes a running wait loop return false within one 250 ms poll. The busy
    /// page is taken down at once rather than at that poll.
    /// </summary>
    [RelayCommand]
    private void CancelLocationWait()
    {
        _waitDismissed = true;
        ShowBusy(null);
    }

    /// <summary>
    /// Holds the cached lookup result. UpdateResolvedAddressAsync raises the change for it.
    /// </summary>
    public string? CurrentAddress => _resolvedAddress;

    public HomePageViewModel()
    {
        // Job-only employees start on the splash page; every other user starts on the clock-on
        // view.
        SplashVisible = Security.IsAllowed<IsJobOnlyEmployee>();
        BackButtonVisible = IsSharedDevice;
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.mainmenu, SettingsMenu, LaunchSettings));

        // Modules are added in the order below. The constructor keeps the update, HR and
        // notification entries in fields so that their alerts and visibility can be set later.
        Modules = new AvaloniaModuleCollection();
        _update = Modules.Add("Update App", "", Images.version, UpdateApp, false);
        Modules.Add<ViewMobileAssignmentsModule, AssignmentsViewModel>("Assignments", "", Images.schedule, null);
        Modules.Add<ViewMobileDeliveriesModule, DeliveryModuleViewModel>("Deliveries", "", Images.delivery, null);
        Modules.Add<ViewMobileEquipmentModule, EquipmentModuleViewModel>("Equipment", "", Images.drill, null);
        Modules.Add<ViewMobileFormsModule, FormsViewModel>("Forms", "", Images.digitalform, null);
        Modules.Add<ViewMobileInOutModule, InOutViewModel>("In/Out", "", Images.clock, null);
        Modules.Add<ViewMobileManufacturingModule, ManufacturingViewModel>("Factory", "", Images.factory, null, true);
        Modules.Add<ViewMobileMeetingsModule, MeetingsViewModel>("Meetings", "", Images.meeting, null, true);
        _hr = Modules.Add<MyHRViewModel>("My HR", "", Images.person, null);
        _notifications = Modules.Add<NotificationsViewModel>("Notifications", "", Images.notification, null, true);
        Modules.Add<ViewMobilePurchaseOrdersModule, PurchaseOrdersViewModel>("Purchase Orders", "", Images.shoppingcart, null, true);
        Modules.Add<ViewMobileQuotingModule, QuotesViewModel>("Quotes", "", Images.quote, null, true);
        Modules.Add<ViewMobileProductsModule, ProductsViewModel>("Products", "", Images.stock, null, true);
        Modules.Add<ViewMobilePlannerModule, ProjectPlannerViewModel>("Planner", "", Images.planner, null);
        // Scanner has no view model of its own in the grid; it opens the scanner page in its
        // all-modes setting.
        Modules.Add("Scanner", "", Images.barcode,
            () => ObmeLor.Avalonia.Navigation.Navigate<ScannerViewModel>(x => x.Mode = ScannerMode.All));
        Modules.Add<ViewMobileSiteModule, SiteViewModel>("Site Module", "", Images.construction, null);
        Modules.Add<ViewMobileDocumentScannerModule, SubmitDocsViewModel>("Submit Docs", "", Images.camera, null);
        // My Tasks gets its model from Repositories.TaskModel() when it opens.
        Modules.Add<ViewMobileMyTasksModule, MyTasksViewModel>("My Tasks", "", Images.task,
            model => model.Model = Repositories.TaskModel());
        Modules.Add<ViewMobileWarehousingModule, WarehouseModuleViewModel>("Warehouse", "", Images.warehouse, null, true);
    }

    /// <summary>
    /// Both read the first company record only. With no records they are null.
    /// </summary>
    public byte[]? CompanyLogo => Repositories.CompanyInformation.Items.FirstOrDefault()?.Logo;
    public string? CompanyName => Repositories.CompanyInformation.Items.FirstOrDefault()?.CompanyName;

    // The job whose geofence currently holds the device.
    [ObservableProperty]
    private JobShell? _currentJob;
    /// <summary>
    /// True from the start of ClockOn until FinishClockOn. While it is set, a second ClockOn
    /// returns straight away and OnRefresh skips its reload.
    /// </summary>
    private bool _clockingOn;
    
    /// <summary>
    /// Handler for the geolocation LocationChanged event. It hands straight on to
    /// DoLocationChanged, which OnRefresh also calls directly.
    /// </summary>
    private void LocationChanged(object? sender, GeoLocationChangedArgs e)
    {
        DoLocationChanged();
    }

    private void DoLocationChanged()
    {
        // A null location leaves _fixSequence as it is and clears CurrentJob.
        CurrentLocation = PlatformTools.Geolocation.CurrentLocation;
        if (CurrentLocation is not null)
            _fixSequence += 1;
        // The first job whose geofence contains the point wins; jobs with no geofence never match.
        CurrentJob = CurrentLocation is not null
            ? Repositories.Jobs.Items.FirstOrDefault(x => x.Geofence?.Contains(CurrentLocation) ?? false)
            : null;
        OnPropertyChanged(nameof(ClockOnLocation));
        // The lookup is started but not awaited. Keeping the task lets the wait loop see whether a
        // lookup is still running before it starts another.
        _addressTask = UpdateResolvedAddressAsync();
    }

    // Reverse geocoding is a network round trip, so the address is fetched
    // once per location rather than on every GPS callback. Updated in place
    // instead of reset, so the page doesn't flash "Getting your location..."
    // on its way past.
    private GeoPoint? _addressLocation;
    private string? _resolvedAddress;
    private Task? _addressTask;

    // Short enough that the clocking takes whatever the device saw last.
    private const double AddressReuseKm = 0.03;

    /// <summary>
    /// Clears the cache when there is no location. Otherwise it skips the lookup if the cached
    /// point is within AddressReuseKm, and if not it geocodes the new point.
    /// </summary>
    private async Task UpdateResolvedAddressAsync()
    {
        var location = CurrentLocation;
        if (location is null)
        {
            _addressLocation = null;
            _resolvedAddress = null;
        }
        else
        {
            var prior = _addressLocation;
            if (prior is not null && prior.DistanceTo(location) < AddressReuseKm)
                return;
            // The cache fields are written only after this await, so until the lookup returns,
            // readers still see the previous address.
            var address = await PlatformTools.Geolocation.GetAddressAsync(location);
            _addressLocation = location;
            // A blank or missing result falls back to the coordinates at six decimals, for example
            // "1.500000, -2.250000", so the cache never holds an empty address.
            _resolvedAddress = string.IsNullOrWhiteSpace(address)
                ? $"{location.Latitude:0.000000}, {location.Longitude:0.000000}"
                : address;
        }
        OnPropertyChanged(nameof(CurrentAddress));
    }

    /// <summary>
    /// Gives the cached address only when it was taken within AddressReuseKm of this point;
    /// otherwise it gives the point's own coordinates in the same six-decimal form.
    /// </summary>
    private string AddressFor(GeoPoint location) =>
        HasAddressFor(location) ? _resolvedAddress! : $"{location.Latitude:0.000000}, {location.Longitude:0.000000}";

    private bool HasAddressFor(GeoPoint location) =>
        _resolvedAddress is not null && _addressLocation is not null &&
        _addressLocation.DistanceTo(location) < AddressReuseKm;
    
    /// <summary>
    /// The text shown for where the user would clock on. In order it is the containing job's name,
    /// then the geofence street and city, then the resolved address, then an empty string.
    /// </summary>
    public string? ClockOnLocation
    {
        get
        {
            // With no fix, a GPS-bypass user gets "". Otherwise "" is returned if the user can
            // bypass Bluetooth gates or is already clocked on, and null in any other case.
            if (CurrentLocation is null)
                return Security.IsAllowed<CanBypassGPSClockIn>() ? "" : Security.IsAllowed<CanBypassBluetoothGates>() || IsClockedOn ? "" : null;

            if (CurrentJob is not null)
                return CurrentJob.DisplayName;

            var geofence = GetGeoFence();
            return geofence is not null ? geofence.Street + " " + geofence.City : _resolvedAddress ?? "";
        }
    }
    
    #endregion
    
    #region SplashPage Fields
    
    public bool ClockOnVisible
    {
        get => _clockOnVisible;
        set => SetProperty(ref _clockOnVisible, value);
    }

    /// <summary>
    /// Writes the inverse into the shared field, so setting SplashVisible to true makes
    /// ClockOnVisible false.
    /// </summary>
    public bool SplashVisible
    {
        get => !_clockOnVisible;
        set => SetProperty(ref _clockOnVisible, !value);
    }

    #endregion
    
    #region SplashPage Commands
    
    /// <summary>
    /// Always reports success after starting navigation to settings.
    /// </summary>
    private Task<bool> LaunchSettings()
    {
        ObmeLor.Avalonia.Navigation.Navigate<SettingsViewModel>(null);
        return Task.FromResult(true);
    }
    
    /// <summary>
    /// Returns null when at most one database is configured, meaning no menu. Otherwise it lists
    /// each database, ticks the current one, then adds a separator and Settings.
    /// </summary>
    private CoreMenu<IImage> SettingsMenu()
    {
        if (DatabaseSettings.Keys.Count <= 1)
            return null!;

        var result = new CoreMenu<IImage>();
        foreach (var key in DatabaseSettings.Keys)
            result.AddItem(key, string.Equals(key, CurrentDatabaseName) ? Images.tick : null, () => ChangeDatabase(key));
        result.AddSeparator();
        result.AddItem("Settings", LaunchSettings);
        return result;
    }

    /// <summary>
    /// Exactly one entry becomes the default when the key matches, and none if it matches nothing.
    /// The settings are saved before the app resets to the login page so the next login uses the
    /// new choice.
    /// </summary>
    private Task<bool> ChangeDatabase(string key)
    {
        foreach (var db in DatabaseSettings)
            db.Value.IsDefault = string.Equals(db.Key, key);
        SaveDatabaseSettings();
        
        Navigation.Reset<LoginViewModel>(null);
        
        return Task.FromResult(true);
    }
    
    /// <summary>
    /// async void because the module action takes no task. It opens the app's store listing.
    /// </summary>
    private async void UpdateApp()
    {
        await PlatformTools.AppVersion.OpenAppInStore();
    }

    protected override async Task OnActivated()
    {
        // Asks about background location permission before scanning begins.
        await PlatformTools.Permissions.IsPermitted(Permission.BackgroundLocation);
        // Clears any dismissal left by OnDeactivated, so the wait started below is not cancelled
        // before it starts.
        _waitDismissed = false;
        PlatformTools.Geolocation.LocationChanged += LocationChanged;
        PlatformTools.Geolocation.TimerChanged += TimerChanged;
        PlatformTools.Geolocation.Scanning = true;

        // Stops a timer left from an earlier activation before replacing it, so two tickers never
        // run at once.
        _fixTimer?.Stop();
        _fixTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _fixTimer.Tick += (_, _) => OnPropertyChanged(nameof(HasValidFix));
        _fixTimer.Start();

        // Fire-and-forget: the splash shows the wait's status while the rest of activation goes
        // on.
        if (!IsClockedOn)
            _ = WaitForLocationAsync();

        // The update module carries a "!" alert and the latest version number, and is shown only
        // when the installed version is not the latest.
        var version = await PlatformTools.AppVersion.GetLatestVersion(true);
        _update.Title = $"Update App ({version.Version})";
        _update.Alert = "!";
        _update.IsVisible = !PlatformTools.AppVersion.IsUsingLatestVersion(version);
        await base.OnActivated();
    }

    protected override Task OnDeactivated()
    {
        // Stops a running wait loop at its next poll.
        _waitDismissed = true;
        PlatformTools.Geolocation.Scanning = false;
        _fixTimer?.Stop();
        // A null _fixTimer marks the page as inactive. The wait loop's finally block reads this
        // and leaves scanning off.
        _fixTimer = null;
        PlatformTools.Geolocation.LocationChanged -= LocationChanged;
        PlatformTools.Geolocation.TimerChanged -= TimerChanged;
        return base.OnDeactivated();
    }
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        // Never yank the data out from under an operator who's mid-clock-on.
        if (_clockingOn)
            return await base.OnRefresh();
        // The continuation sets the alert badges. For example, 3 notifications show "3", and 2
        // qualifications plus 1 digital form show "3" on My HR; a count of 0 shows nothing.
        var task1 = Repositories.MyAlerts.RefreshAsync(true).ContinueWith(t =>
        {
            _notifications.Alert = Repositories.MyAlerts.FirstOrDefault()?.Notifications is { } x && x > 0 ? $"{x}" : "";
            _hr.Alert = Repositories.MyAlerts.FirstOrDefault() is { } y &&
                        y.Qualifications + y.DigitalForms > 0
                ? $"{y.Qualifications + y.DigitalForms}"
                : "";
        });
        var task2 = Repositories.RefreshCurrentTimeSheet();
        var task3 = Repositories.RefreshCurrentAssignmentAsync();
        var task4 = Repositories.RefreshBookedAssignmentsAsync();
        var task5 = Repositories.Jobs.RefreshAsync(true);
        var task6 = Repositories.GeoFences.RefreshAsync(true);
        var task7 = Repositories.MyQualifications.RefreshAsync(true);
        
        // All seven reloads finish before the location is re-evaluated, so CurrentJob and the
        // geofence lookup use the fresh job and geofence lists.
        await Task.WhenAll(task1, task2, task3, task4, task5, task6, task7);
        
        DoLocationChanged();

        // A blocking qualification counts as expired once its expiry plus grace days is before
        // today; one with no expiry never does. For example, expiry 1 March with 7 grace days
        // blocks from 9 March.
        var expired = Repositories.MyQualifications.Items.Count(x => x.IsBlocking && x.Expiry != DateTime.MinValue && x.Expiry.AddDays(x.GracePeriod) < DateTime.Today);
        // With any expired blocking qualification, every module except My HR is disabled until the
        // count falls back to zero.
        foreach (var avaloniaModule in Modules.Items)
            avaloniaModule.IsEnabled = avaloniaModule == _hr || expired == 0;

        // One qualification reads "Qualification"; two or more read "Qualifications".
        if (expired > 0)
            await MessageDialog.ShowMessage($"You must address {expired} Qualification{(expired == 1 ? "" : "s")}");
        
        var result = await base.OnRefresh();
        OnPropertyChanged(nameof(IsClockedOn));
        return result;
    }
    
    /// <summary>
    /// Returns a geofence that contains the point if one exists; if not, the first geofence Near
    /// the point with a tolerance of 100.
    /// </summary>
    private GeoFenceShell? GetGeoFence()
    {
        if (CurrentLocation is null)
            return null;

        return Repositories.GeoFences.Items.FirstOrDefault(x => x.Geofence is not null && x.Geofence.Contains(CurrentLocation)) ??
               Repositories.GeoFences.Items.FirstOrDefault(x => x.Geofence is not null && x.Geofence.Near(CurrentLocation, 100));
    }

    /// <summary>
    /// Prefers the current job's booked assignment with the earliest start. Failing that, it takes
    /// the earliest booked assignment overall, with ties broken by Number. A missing BookedStart
    /// sorts as zero, so it comes first.
    /// </summary>
    private AssignmentShell? FindBookedAssignment()
    {
        var booked = Repositories.BookedAssignments.ToList();
        if (booked.Count == 0)
            return null;

        if (CurrentJob is not null)
        {
            var matchingJob = booked
                .Where(x => x.JobID == CurrentJob.ID)
                .OrderBy(x => x.BookedStart ?? TimeSpan.Zero)
                .FirstOrDefault();
            if (matchingJob is not null)
                return matchingJob;
        }

        return booked
            .OrderBy(x => x.BookedStart ?? TimeSpan.Zero)
            .ThenBy(x => x.Number)
            .FirstOrDefault();
    }

    // Returns once there is a fix that - if it just arrived - is newer than the
    // device's stale last-known one.
    //
    // false means it gave up, and the caller must refuse to clock on.
    private async Task<bool> WaitForLocationAsync(int minimumFix = 0)
    {
        // Admins with the bypass permission are office-based - there is no fix
        // to wait for, and refusing them one is worse than skipping the check.
        if (CanBypassLocation || (LocationReady && _fixSequence >= minimumFix)) // the caller's own fix has landed
        {
            // Also takes down any busy page left up by an earlier wait.
            ShowBusy(null);
            return true;
        }

        // A cancel from an earlier wait must not end this one.
        _waitDismissed = false;

        // Scanning is forced on for the wait and put back in the finally block.
        bool wasScanning = PlatformTools.Geolocation.Scanning;
        PlatformTools.Geolocation.Scanning = true;

        // Scanning faster while waiting turns the silence into a visible ticker.
        var scanGap = PlatformTools.Geolocation.Frequency;
        PlatformTools.Geolocation.Frequency = ScanWhileWaiting;

        var started = DateTime.Now;
        try
        {
            // MinValue makes the first lookup retry eligible on the first pass.
            var nextGeocodeAttempt = DateTime.MinValue;
            while (!LocationReady || _fixSequence < minimumFix)
            {
                if (_waitDismissed)
                    return false;

                // Elapsed time is measured from the local clock at entry, so each call gets its
                // own 45 seconds.
                var waited = DateTime.Now - started;
                if (waited > MaxLocationWait)
                    return false;

                // For example, with no fix after 3 s the message is GettingLocation, after 6 s it
                // is StillLooking, and with a fix but no address it is RetrievingAddress.
                ShowBusy(CurrentLocation is null || _fixSequence < minimumFix
                    ? waited > FreshFixWait ? StillLooking : GettingLocation
                    : RetrievingAddress);

                // The fix has arrived but no address with it. Keep trying
                // while we wait rather than handing the operator a location
                // with the address still blank - the clock-on button (and
                // the clocking itself) needs one.
                if (CurrentLocation is not null && _fixSequence >= minimumFix &&
                    _addressTask is null or { IsCompleted: true } &&
                    DateTime.Now > nextGeocodeAttempt)
                {
                    // Retries at most every 5 seconds, and only once the previous lookup has
                    // finished, so lookups never overlap.
                    nextGeocodeAttempt = DateTime.Now.AddSeconds(5);
                    _addressTask = UpdateResolvedAddressAsync();
                }

                // Polls rather than awaiting events, so that dismissal, timeout and the arrival of
                // a fix are all checked every 250 ms.
                await Task.Delay(250);
            }

            return true;
        }
        finally
        {
            // Restores the caller's scan rate and, while the page is still active, its scanning
            // state, and always drops the busy page.
            PlatformTools.Geolocation.Frequency = scanGap;
            // If the page was deactivated during the wait, scanning is left off even when it was
            // on before.
            PlatformTools.Geolocation.Scanning = wasScanning && _fixTimer is not null;
            ShowBusy(null);
        }
    }

    // Stands out as "[CLOCK]" wherever the log lines are read.
    private void LogClockFix(string action)
    {
        // Records the employee code, installed version, coordinates, fix age in seconds, accuracy,
        // and the mock, reduced-accuracy and bypass flags for each attempt.
        var geo = PlatformTools.Geolocation;
        var loc = CurrentLocation;
        PlatformTools.Logger.Log(
            $"[CLOCK] {action}: emp={Repositories.Me.Code} app={PlatformTools.AppVersion.InstalledVersionNumber()} " +
            $"lat={loc?.Latitude:0.000000} lon={loc?.Longitude:0.000000} " +
            $"age={(DateTimeOffset.UtcNow - geo.LastFixTaken).TotalSeconds:0}s acc={geo.LastAccuracy:0}m " +
            $"mock={geo.LastWasMock} reduced={geo.LastWasReducedAccuracy} bypass={CanBypassLocation}");
    }

    /// <summary>
    /// Each return in ClockOn after _clockingOn is set goes through here, so the flag is cleared
    /// and the data-ready state is given back.
    /// </summary>
    private void FinishClockOn()
    {
        ShowBusy(null); // take the splash back down if a failed wait left it up
        _clockingOn = false;

        DataReady = true;
        OnPropertyChanged(nameof(DataReady));
        OnPropertyChanged(nameof(DataUpdating));
        OnPropertyChanged(nameof(IsClockedOn));
    }

    [RelayCommand]
    private async Task ClockOn()
    {
        // Ignores the command while data is loading or a clock action is already under way.
        if (!DataReady || _clockingOn)
            return;
        
        _clockingOn = true;
        // Clearing DataReady shows the page as updating and stops other actions that depend on it.
        DataReady = false;
        OnPropertyChanged(nameof(DataReady));
        OnPropertyChanged(nameof(DataUpdating));

        if (IsClockedOn) // Clock Off
        {
            // Clocking off runs no wait loop; it only needs the current fix to be fresh enough, or
            // bypass.
            if (!HasValidFix)
            {
                LogClockFix("Clock off REFUSED - no valid fix");
                FinishClockOn();
                return;
            }
            LogClockFix("Clock off");
            
            // The finish time, coordinates and address are stamped only when a location exists. A
            // bypass user with no fix closes the time sheet with none of these set by this
            // callback.
            await Repositories.CloseTimeSheetAsync(tsShell =>
            {
                if (CurrentLocation is not null)
                {
                    tsShell.FinishTimeStamp = DateTime.Now;
                    tsShell.FinishLatitude = CurrentLocation.Latitude;
                    tsShell.FinishLongitude = CurrentLocation.Longitude;

                    var geofence = GetGeoFence();
                    tsShell.FinishAddress = geofence is not null
                        ? geofence.Street + " " + geofence.City
                        : AddressFor(CurrentLocation);
                }
            });
            // The open assignment is closed after the time sheet.
            await Repositories.CloseAssignmentAsync();

            CurrentJob = null;
        }
        else // Clock on
        {
            // Waiting here is what guarantees a fix that's newer than the
            // device's cached one. If there still isn't one, refuse to clock on.
            if (!await WaitForLocationAsync() || !HasValidFix)
            {
                LogClockFix("Clock on REFUSED - no valid fix");
                FinishClockOn();
                return;
            }
            LogClockFix("Clock on");

            var booked = FindBookedAssignment();
            // The booked assignment's job is used only when no geofence job was found and the
            // booking names a job.
            if (CurrentJob is null && booked is not null && booked.JobID != Guid.Empty)
                CurrentJob = Repositories.Jobs.Items.FirstOrDefault(x => x.ID == booked.JobID);
            
            await Repositories.CreateTimeSheetAsync(tsShell =>
            {
                // Each job field falls back from the geofence job to the booked assignment to an
                // empty value.
                tsShell.JobID = CurrentJob?.ID ?? booked?.JobID ?? Guid.Empty;
                tsShell.JobNumber = CurrentJob?.JobNumber ?? booked?.JobNumber ?? "";
                tsShell.JobName = CurrentJob?.Name ?? booked?.JobName ?? "";

                if (CurrentLocation is not null)
                {
                    tsShell.StartTimeStamp = DateTime.Now;
                    tsShell.StartLatitude = CurrentLocation.Latitude;
                    tsShell.StartLongitude = CurrentLocation.Longitude;

                    var geofence = GetGeoFence();
                    tsShell.StartAddress = geofence is not null ? geofence.Street + " " + geofence.City : AddressFor(CurrentLocation);
                    // Address is given the same text as StartAddress.
                    tsShell.Address = tsShell.StartAddress;
                }
            });

            // A booked assignment is started if there is one. Failing that, a new assignment is
            // made for the geofence job. With neither, no assignment is opened.
            if (booked is not null)
                await Repositories.StartBookedAssignmentAsync(booked);
            else if (CurrentJob is not null)
            {
                await Repositories.CreateAssignmentAsync(assShell =>
                {
                    assShell.JobID = CurrentJob?.ID ?? Guid.Empty;
                    assShell.JobNumber = CurrentJob?.JobNumber ?? "";
                    assShell.JobName = CurrentJob?.Name ?? "";
                });
            }
        }

        FinishClockOn();
    }

    [RelayCommand]
    private async Task SelectJob()
    {
        // A cancelled picker returns null and changes nothing.
        var job = await SelectionViewModel.SelectJob(null);
        if (job is null)
            return;

        // If there is already a time sheet running, start a new assignment under the same time sheet, closing off the current one
        if (Repositories.CurrentTimeSheet is not null)
        {
            // If the running assignment has no job, a new assignment for the picked job is created
            // without closing the old one. If CurrentAssignment is null, the JobID test below is
            // true, so a close and a create are called. Picking the job already running does
            // nothing.
            if ( Repositories.CurrentAssignment?.JobID == Guid.Empty)
                await Repositories.CreateAssignmentAsync(assignment =>
                {
                    assignment.JobID = job.ID;
                    assignment.JobNumber = job.JobNumber;
                    assignment.JobName = job.Name;
                });
            else if ( Repositories.CurrentAssignment?.JobID != job.ID )
            {
                await Repositories.CloseAssignmentAsync();
                await Repositories.CreateAssignmentAsync(assignment =>
                {
                    assignment.JobID = job.ID;
                    assignment.JobNumber = job.JobNumber;
                    assignment.JobName = job.Name;
                });
            }
        }
    }

    [RelayCommand]
    private async Task SelectTask()
    {
        // Shows a picker of tasks with job, number and title columns. Its filters come from
        // MyTasks, and each refresh applies the chosen filter before reloading.
        var suggestions = (await SelectionViewModel.ExecutePopup<KanbanShell>(
                model =>
                {
                    model.Columns.BeginUpdate()
                        .Add(new AvaloniaDataGridTextColumn<KanbanShell>
                        {
                            Column = x => x.JobNumber,
                            Caption = "Job",
                            Width = GridLength.Auto
                        })
                        .Add(new AvaloniaDataGridIntegerColumn<KanbanShell>
                        {
                            Column = x => x.Number,
                            Caption = "Number",
                            Width = GridLength.Auto,
                            Format = "F0"
                        })
                        .Add(new AvaloniaDataGridTextColumn<KanbanShell>
                        {
                            Column = x => x.Title,
                            Caption = "Title",
                            Width = GridLength.Star
                        })
                        .EndUpdate();

                    model.AddFilters(Repositories.MyTasks.AvailableFilters.Select(x => x.Name).NotNull());
                },
                args =>
                {
                    Repositories.MyTasks.SelectFilter(args.Filter);
                    return Repositories.MyTasks.Refresh(args.Force);
                },
                true))?
            .ToArray();

        // Only the first selected task is used.
        var task = suggestions?.FirstOrDefault();
        if (task is null)
            return;
        
        // Closes the running assignment before opening one for the task's job and task.
        await Repositories.CloseAssignmentAsync();
        await Repositories.CreateAssignmentAsync(ass =>
        {
            ass.JobID = task.JobID;
            ass.JobNumber = task.JobNumber;
            ass.JobName = task.JobName;
            ass.TaskID = task.ID;
            ass.TaskNumber = task.Number;
            ass.TaskName = task.Title;
        });
    }

    [RelayCommand]
    private async Task TimeSheetNotes()
    {
        // Reloads the time sheet first so the notes start from the saved text.
        await Repositories.RefreshCurrentTimeSheet();
        
        ObmeLor.Avalonia.Navigation.Navigate<NotesPageViewModel>(model =>
        {
            model.DisplayText = Repositories.CurrentTimeSheet!.Notes;
            model.Confirm = note =>
            {
                // Adds a newline when needed so that each note starts on its own line. For
                // example, "a" becomes "a\n<time> CODE: note".
                if (Repositories.CurrentTimeSheet!.Notes != "" &&
                    !Repositories.CurrentTimeSheet.Notes.EndsWith("\n"))
                    Repositories.CurrentTimeSheet.Notes += "\n";
                Repositories.CurrentTimeSheet.Notes += DateTime.Now.ToString("g") + " " + Repositories.Me!.Code + ": " +
                                                       note;
                Repositories.CurrentTimeSheet.Save("Changed On Mobile Device");
            };
        });
    }

    #endregion
}
