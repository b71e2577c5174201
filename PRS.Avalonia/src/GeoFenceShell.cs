/*
 * Exposes a geofence row's code, address, coordinates and type, and parses its JSON geofence
 * column into a cached GeoFenceDefinition.
 */
using Avalonia.Interactivity;
using Avalonia.Media;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using System;
using System.Linq;

namespace PRS.Avalonia;

public class GeoFenceShell: Shell<GeoFenceModel, GeoFence>
{
    /// <summary>
    /// Cache for the parsed definition; it stays null until the JSON holds more than an empty
    /// coordinate list.
    /// </summary>
    private GeoFenceDefinition? _geofence;
    public string Code => Get<string>();
    public string Name => Get<string>();
    public string Street => Get<string>();
    public string City => Get<string>();
    public string State => Get<string>();
    public string Country => Get<string>();
    public string PostCode => Get<string>();
    public double Latitude => Get<double>();
    public double Longitude => Get<double>();

    public GeoFenceDefinition Geofence
    {
        get
        {
            var json = Get<string>();
            // Parses only when nothing with coordinates is cached yet and the JSON is longer than
            // the empty-list form. A parse that yields no coordinates is repeated on the next
            // read, and a null result becomes an empty definition.
            if ((_geofence is null || !_geofence.Coordinates.Any()) && json.Length > @"{""Coordinates"":[]}".Length)
            {
                _geofence = Serialization.Deserialize<GeoFenceDefinition>(json, false) ?? new();
            }
            // Before any parse the cache is still null, so this returns null despite the non-null
            // type.
            return _geofence!;
        }
    }

    public GPSLocationType Type => Get<GPSLocationType>();

    protected override void ConfigureColumns(ShellColumns<GeoFenceModel, GeoFence> columns)
    {
        this.Columns
            .Map(nameof(Code), x => x.Code)
            .Map(nameof(Name), x => x.Name)
            .Map(nameof(Street), x => x.Street)
            .Map(nameof(City), x => x.City)
            .Map(nameof(State), x => x.State)
            .Map(nameof(Country), x => x.Country)
            .Map(nameof(PostCode), x => x.PostCode)
            .Map(nameof(Latitude), x => x.Latitude)
            .Map(nameof(Longitude), x => x.Longitude)
            .Map(nameof(Geofence), x => x.Geofence)
            .Map(nameof(Type), x => x.Type);
    }
}
