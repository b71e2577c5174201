/*
 * Declares a platform location service that can fetch one fix on demand or keep scanning at a set
 * frequency. It reports results through two events, keeps details of the latest fix, and turns a
 * point into an address.
 */
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

public delegate void GeoLocationChangedHandler(object sender, GeoLocationChangedArgs e);
public delegate void GeoLocationTimerHandler(object sender, GeoLocationTimerArgs e);

public interface IGeolocation : ILoggable
{
    bool Scanning { get; set; }
    TimeSpan Frequency { get; set; }
    GeoPoint? CurrentLocation { get; set; }
    double? LastAccuracy { get; }
    DateTimeOffset LastFixTaken { get; }
    bool LastWasMock { get; }
    bool LastWasReducedAccuracy { get; }
    event GeoLocationChangedHandler LocationChanged;
    event GeoLocationTimerHandler TimerChanged;
    Task<GeoPoint?> GetLocationAsync( CancellationTokenSource? cancel );
    Task<string?> GetAddressAsync(GeoPoint point);
}
