/*
 * Polls the platform geolocation service from a background loop started in the constructor, and
 * publishes each fix through CurrentLocation, LocationChanged and PropertyChanged. Scanning state
 * lives in _nextCheck: MaxValue means idle, MinValue forces an immediate fetch, and any other
 * value is the time of the next fetch, which the loop moves Frequency ahead after each attempt.
 * Between fetches the loop raises TimerChanged roughly every 100 ms with the time left. Cancel
 * aborts only a fetch in flight, through that fetch's own token source. Protected helpers let
 * derived classes check fix age and record per-fix diagnostics.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

public class DefaultGeolocation : INotifyPropertyChanged, IGeolocation
{
    /// <summary>
    /// MaxValue means scanning is off; the loop compares this against DateTime.Now, so it holds
    /// local time.
    /// </summary>
    private DateTime _nextCheck = DateTime.MaxValue;
    private TimeSpan _remaining = TimeSpan.Zero;
    private TimeSpan _frequency = TimeSpan.FromSeconds(10);
    private GeoPoint? _currentLocation = null;

    /// <summary>
    /// Turning scanning on sets MinValue, so the next loop pass, within about 100 ms, fetches at
    /// once. Turning it off sets MaxValue, which also stops the loop from rescheduling after a
    /// fetch already under way.
    /// </summary>
    public bool Scanning
    {
        get => _nextCheck != DateTime.MaxValue;
        set => SetField(ref _nextCheck, value ? DateTime.MinValue : DateTime.MaxValue);
    }

    /// <summary>
    /// Maximum age a captured fix may have before it counts as stale.
    /// </summary>
    public static TimeSpan MaxFixAge { get; set; } = TimeSpan.FromSeconds(120);

    /// <summary>
    /// True if a fix taken at <paramref name="taken"/> is older than
    /// <see cref="MaxFixAge"/> against UTC now.
    /// </summary>
    protected static bool IsStale(DateTimeOffset taken) =>
        DateTimeOffset.UtcNow - taken > MaxFixAge;

    /// <summary>
    /// Accuracy (in metres) reported for the most recent fix, or null if
    /// unknown.
    /// </summary>
    public double? LastAccuracy { get; private set; }

    /// <summary>
    /// Time the most recent fix was taken.
    /// </summary>
    public DateTimeOffset LastFixTaken { get; private set; }

    /// <summary>
    /// True if the most recent fix was flagged as a mock location.
    /// </summary>
    public bool LastWasMock { get; private set; }

    /// <summary>
    /// True if the most recent fix was flagged as reduced accuracy.
    /// </summary>
    public bool LastWasReducedAccuracy { get; private set; }

    /// <summary>
    /// Records the accuracy / taken / mock / reduced-accuracy diagnostics
    /// for the most recent fix.
    /// </summary>
    protected void RecordFixDiagnostics(
        double? accuracy,
        DateTimeOffset taken,
        bool isMock,
        bool reducedAccuracy)
    {
        LastAccuracy = accuracy;
        LastFixTaken = taken;
        LastWasMock = isMock;
        LastWasReducedAccuracy = reducedAccuracy;
    }

    public event GeoLocationChangedHandler? LocationChanged;
    public GeoPoint? CurrentLocation
    {
        get => _currentLocation;
        set
        {
            // PropertyChanged fires only when the value differs, but LocationChanged fires on
            // every assignment, including a repeated null after failed fetches.
            SetField(ref _currentLocation, value);
            LocationChanged?.Invoke(this, new GeoLocationChangedArgs(value));
        }
    }

    public TimeSpan Frequency
    {
        get => _frequency;
        set => SetField(ref _frequency, value);
    }

    public event GeoLocationTimerHandler? TimerChanged;
    public Logger? Logger { get; set; }
    private readonly CancellationTokenSource _cancelTokenSource;
    /// <summary>
    /// A new source is created for each fetch, so Cancel can reach only the fetch currently
    /// running.
    /// </summary>
    private CancellationTokenSource? _fetchTokenSource;
    /// <summary>
    /// This is true for the length of a fetch; meanwhile the loop just waits in 100 ms steps and
    /// Cancel is allowed to act.
    /// </summary>
    private bool _isCheckingLocation;

    public DefaultGeolocation()
    {
        _cancelTokenSource = new CancellationTokenSource();

        try
        {
            // Each pass either waits while a fetch is active, fetches once _nextCheck has passed,
            // or reports the countdown and sleeps 100 ms.
            Task.Run(async () =>
            {
                while (!_cancelTokenSource.Token.IsCancellationRequested)
                {
                    if (_isCheckingLocation)
                    {
                        await Task.Delay(100);
                    }
                    
                    else if (_nextCheck < DateTime.Now) //If we're out of time.
                    {

                        try
                        
                        {
                            _isCheckingLocation = true;
                            _fetchTokenSource = new CancellationTokenSource();
                            // The fetch goes through PlatformTools.Geolocation rather than calling
                            // GetLocationAsync directly, and receives the fresh token source so
                            // Cancel can stop it.
                            CurrentLocation = await PlatformTools.Geolocation.GetLocationAsync(_fetchTokenSource);

                        }
                        catch (Exception ex)
                        {
                            Logger?.Send(Core.LogType.Debug, "", "GPS Location Error: " + ex.Message);
                            // A failed fetch clears the location, so listeners see null rather
                            // than the previous fix.
                            CurrentLocation = null;
                        }

                        _isCheckingLocation = false;

                        // Reschedules only while scanning is still on. With the 10 s default, a
                        // fetch ending at time t schedules the next one for t + 10 s.
                        if (_nextCheck != DateTime.MaxValue)
                            _nextCheck = DateTime.Now.Add(_frequency);
                    }
                    else
                    {
                        if (_nextCheck != DateTime.MaxValue)
                        {
                            // Remaining shrinks from Frequency toward zero; with 10 s it reads
                            // about 9.9 s, then 9.8 s, and so on, one step per 100 ms tick.
                            _remaining = _nextCheck - DateTime.Now;
                            TimerChanged?.Invoke(this, new GeoLocationTimerArgs(_frequency, _remaining));
                        }

                        await Task.Delay(100);
                    }

                }
            });
        }
        catch (OperationCanceledException oce)
        {
            Logger?.Send(Core.LogType.Debug, "", "GPS Scanning Cancelled: " + oce.Message);
        }
        catch (Exception ex)
        {
            Logger?.Send(Core.LogType.Debug, "", "GPS Error: " + ex.Message);

        }
    }

    public virtual Task<GeoPoint?> GetLocationAsync(CancellationTokenSource cancel)
    {
        // The base version reports a fixed point at 0,0; subclasses can override it.
        return Task.FromResult<GeoPoint?>(new GeoPoint(0.0,0.0));
    }
    
    public virtual Task<String?> GetAddressAsync(GeoPoint point)
    {
        return Task.FromResult<String?>(null);
    }
    
    public void Cancel()
    {
        // Cancels only while a fetch is running, and only that fetch; the polling loop continues.
        var fetch = _fetchTokenSource;
        // The field is read once, so the same source is checked and cancelled even if the loop
        // starts a new fetch in between.
        if (_isCheckingLocation && fetch != null && !fetch.IsCancellationRequested)
        {
            fetch.Cancel();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false without raising PropertyChanged; CallerMemberName supplies the
        // calling setter's property name.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>
/// Carries the polling interval and the time left until the next fetch, as raised by TimerChanged.
/// </summary>
public class GeoLocationTimerArgs : EventArgs
{
    public GeoLocationTimerArgs(TimeSpan frequency, TimeSpan remaining)
    {
        Frequency = frequency;
        Remaining = remaining;
    }

    public TimeSpan Frequency { get; }
    public TimeSpan Remaining { get; }
}

/// <summary>
/// Carries the new location, which is null after a failed fetch.
/// </summary>
public class GeoLocationChangedArgs : EventArgs
{
    public GeoLocationChangedArgs(GeoPoint? location)
    {
        Location = location;
    }

    public GeoPoint? Location { get; }
}
