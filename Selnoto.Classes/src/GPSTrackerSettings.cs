using ObmeLor.Configuration;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Global GPS tracker settings: a reading inside no geofence is matched to the nearest one
/// within Radius metres of it.
/// </summary>
public class GPSTrackerSettings : BaseObject, IGlobalConfigurationSettings
{
    public double Radius { get; set; }
}
