/*
 * Presents one GPS tracker row as read-only properties, flattening its nested location into
 * separate columns that the Location property puts back together on each read.
 */
using Selnoto.Classes;
using ObmeLor.Avalonia;
using System;

namespace PRS.Avalonia;
public class GPSTrackerShell: Shell<GPSTrackerModel, GPSTracker>
{
    public string DeviceID => Get<string>();
    public string Description => Get<string>();
    public double Latitude => Get<double>();
    public double Longitude => Get<double>();
    public DateTime Timestamp => Get<DateTime>();
    public string Address => Get<string>();

    /// <summary>
    /// Builds a new Location on every read, so changes made to the returned object are not kept.
    /// </summary>
    public ObmeLor.Core.Location Location => new()
    {
        Latitude = Latitude,
        Longitude = Longitude,
        Address = Address,
        Timestamp = Timestamp
    };

    protected override void ConfigureColumns(ShellColumns<GPSTrackerModel, GPSTracker> columns)
    {
        // Each Map ties a property name to a path on the GPSTracker row. Only DeviceID and
        // Description are read from the tracker itself; the other four come from its nested
        // Location.
        columns
            .Map(nameof(DeviceID), x => x.DeviceID)
            .Map(nameof(Description), x => x.Description)
            .Map(nameof(Latitude), x => x.Location.Latitude)
            .Map(nameof(Longitude), x => x.Location.Longitude)
            .Map(nameof(Timestamp), x => x.Location.Timestamp)
            .Map(nameof(Address), x => x.Location.Address);
    }
}
