/*
 * Shell for a job. Name and job number are editable; status, site address, contact, notes and open
 * assignment count are read-only. Latitude and longitude are loaded as private columns and
 * combined into a new Location on each read. The geofence JSON is deserialized lazily and cached.
 * The shell also serves as a lookup entry, with job number and name as code and description.
 */
using System;
using System.ComponentModel;
using System.Linq;
using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;
using System.Linq.Expressions;

namespace PRS.Avalonia;

public class JobShell : Shell<JobModel, Job>, ILookupShell
{
    public string Name
    {
        get => Get<string>();
        set => Set( value );
    }
    
    public string JobNumber
    {
        get => Get<string>();
        set => Set( value );
    }

    public string[] Notes => Get<string[]>();
    
    public Guid ContactID => Get<Guid>();
    public string ContactName => Get<string>();
    
    public string Street => Get<string>();
    public string City => Get<string>();
    public string PostCode => Get<string>();
    
    private double _latitude => Get<double>();
    private double _longitude => Get<double>();
    /// <summary>
    /// Cache for Geofence; refilled only while it is null or has no coordinates.
    /// </summary>
    private GeoFenceDefinition _geofence;

    public GeoFenceDefinition Geofence
    {
        get
        {
            var json = Get<string>();
            // Parse only when nothing useful is cached and the JSON is longer than an object with
            // an empty Coordinates array, so that exact text is never parsed.
            if( ( _geofence == null || !_geofence.Coordinates.Any() ) && ( json.Length > "{\"Coordinates\":[]}".Length ) )
            {
                // A null result from deserializing falls back to an empty GeoFenceDefinition.
                _geofence = json.Deserialize<GeoFenceDefinition>() ?? new GeoFenceDefinition();
            }

            // Can be null when the JSON was too short and nothing was cached.
            return _geofence;
        }
    }

    public Location Location => new Location() {Latitude = _latitude, Longitude = _longitude};

    public int OpenAssignments => Get<int>();
    public string Status => Get<string>();

    public bool Active => Get<bool>();
    
    private string _color => Get<string>();
    
    /// <summary>
    /// Blank while ID is empty; otherwise, for example, "1024: Site Works".
    /// </summary>
    public string DisplayName => ID != Guid.Empty ? $"{JobNumber}: {Name}" : "";

    protected override void ConfigureColumns( ShellColumns<JobModel, Job> columns )
    {
        columns
            .Map( () => JobNumber, x => x.JobNumber )
            .Map( () => Name, x => x.Name )
            .Map( () => Status, x => x.JobStatus.Description )
            .Map( () => Active, x => x.JobStatus.Active )
            .Map( () => _color, x => x.Color )
            .Map( () => _latitude, x => x.SiteAddress.Location.Latitude )
            .Map( () => _longitude, x=> x.SiteAddress.Location.Longitude )
            .Map( () => Geofence, x=> x.SiteAddress.Geofence )
            .Map( () => Notes, x=> x.Notes )
            .Map( () => OpenAssignments, x => x.OpenAssignments )
            .Map( () => Street, x => x.SiteAddress.Street )
            .Map( () => City, x => x.SiteAddress.City )
            .Map( () => PostCode, x => x.SiteAddress.PostCode )
            .Map( () => ContactID, x => x.Contact.ID)
            .Map( () => ContactName, x => x.Contact.Name)
            ;
    }

    /// <summary>
    /// Plain auto property, not stored through Get or Set.
    /// </summary>
    public bool LookupSelected { get; set; }
    public string LookupCode => JobNumber;
    public string LookupDescription => Name;

    public override string[] TextSearchValues()
    {
        return [ JobNumber, Name ];
    }
}
