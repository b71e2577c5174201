/*
 * An image column that shows a map pin for rows with coordinates and opens a MapForm dialog when
 * one is clicked. Each constructor turns an Address or Location property into dotted property
 * paths, adds every path to the grid's hidden columns and later reads those paths from each row.
 * The Address form also reads a serialised geofence. The Location form also reads the timestamp,
 * the address text and an optional title. HasLocation decides the pin, whether a click opens the
 * map, and the Blank/Not Blank filter.
 */
using System.Linq.Expressions;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using PRS.Shared;
using PrivaTor.Forms;

namespace PrivaTor;

internal class DynamicMapColumn<T> : DynamicImageColumn
    where T : Entity, new()
{
    /// <summary>
    /// Full paths from T. For example, x =&gt; x.Site gives "Site.Location.Latitude".
    /// </summary>
    private readonly string Latitude;
    private readonly string Longitude;
    private readonly string? Geofence;

    private readonly string? Timestamp;
    private readonly string? AddressPath;

    private readonly string? TitlePath;

    public DynamicMapColumn(DynamicGrid<T> grid, Expression<Func<T, Address>> property)
        : base(r => null)
    {
        Latitude = CoreUtils.GetFullPropertyName(property) + $".{nameof(Address.Location)}.{nameof(Location.Latitude)}";
        grid.HiddenColumns.Add(CoreUtils.GetPropertyExpression<T>(Latitude));
        Longitude = CoreUtils.GetFullPropertyName(property) + $".{nameof(Address.Location)}.{nameof(Location.Longitude)}";
        grid.HiddenColumns.Add(CoreUtils.GetPropertyExpression<T>(Longitude));
        
        // Geofence can fail if this doesn't apply to an Address object.
        try
        {
            Geofence = CoreUtils.GetFullPropertyName(property) + $".{nameof(Address.Geofence)}";
            grid.HiddenColumns.Add(CoreUtils.GetPropertyExpression<T>(Geofence));
        }
        catch (Exception e)
        {
            // An empty path makes MapClick skip the geofence read and use an empty definition.
            Geofence = "";
        }

        
        Image = MapImage;
        Action = MapClick;
        
        // The filter splits rows by HasLocation into "(Blank)" and "(Not Blank)".
        GetFilter = () => new StaticColumnFilter<bool>(HasLocation, new Tuple<string, bool>("(Blank)", false), new Tuple<string, bool>("(Not Blank)", true));
    }
    
    public DynamicMapColumn(DynamicGrid<T> grid, Expression<Func<T, Location>> property, Expression<Func<T, string>>? titleProperty = null)
        : base(r => null)
    {
        var path = CoreUtils.GetFullPropertyName(property);
        
        Latitude = path + $".{nameof(Location.Latitude)}";
        grid.HiddenColumns.Add(CoreUtils.GetPropertyExpression<T>(Latitude));
        Longitude = path + $".{nameof(Location.Longitude)}";
        grid.HiddenColumns.Add(CoreUtils.GetPropertyExpression<T>(Longitude));
        Timestamp = path + $".{nameof(Location.Timestamp)}";
        grid.HiddenColumns.Add(CoreUtils.GetPropertyExpression<T>(Timestamp));
        AddressPath = path + $".{nameof(Location.Address)}";
        grid.HiddenColumns.Add(CoreUtils.GetPropertyExpression<T>(AddressPath));
        
        if (titleProperty != null)
        {
            TitlePath = CoreUtils.GetFullPropertyName(titleProperty);
            grid.HiddenColumns.Add(CoreUtils.GetPropertyExpression<T>(TitlePath));
        }
        else
        {
            TitlePath = null;
        }
        
        // Location carries no geofence, so MapClick falls back to an empty GeoFenceDefinition.
        Geofence = null;
        
        Image = MapImage;
        Action = MapClick;
        
        GetFilter = () => new StaticColumnFilter<bool>(HasLocation, new Tuple<string, bool>("(Blank)", false), new Tuple<string, bool>("(Not Blank)", true));
    }

    private bool HasLocation(CoreRow row)
    {
        var latitude = row.Get<double>(Latitude);
        var longitude = row.Get<double>(Longitude);
        // A coordinate of exactly 0 on either axis counts as no location. For example, latitude
        // 0.0 with longitude 151.2 reads as blank.
        return !(latitude == 0.0 || longitude == 0.0);
    }
    
    private readonly ImageSource? milestone = PRS.Shared.Lucide.map_pin;
    private ImageSource? MapImage(CoreRow row)
    {
        // A null row is the header, which always shows the pin. Data rows without a location show
        // no image.
        if (row is not null && !HasLocation(row))
            return null;
            
        return milestone;
    }

    private bool MapClick(CoreRow? row)
    {
        if (row is not null)
        {
            if (HasLocation(row))
            {
                var geofence = !string.IsNullOrWhiteSpace(Geofence)
                    ? Serialization.Deserialize<GeoFenceDefinition>(row.Get<string>(Geofence))
                    : null;
                geofence ??= new GeoFenceDefinition();

                // Only set by the Location constructor. Otherwise the map gets null for the
                // timestamp, address and title.
                var timestamp = string.IsNullOrWhiteSpace(Timestamp)
                    ? (DateTime?)null
                    : row.Get<DateTime>(Timestamp);

                var address = string.IsNullOrWhiteSpace(AddressPath) ? null : row.Get<string>(AddressPath);
                var title = string.IsNullOrWhiteSpace(TitlePath) ? null : row.Get<string>(TitlePath);
                
                var form = new MapForm(
                    row.Get<double>(Latitude), 
                    row.Get<double>(Longitude),
                    geofence,
                    timestamp,
                    title,
                    address
                );
                form.ShowDialog();
            }
        }
        // Returns false in every case, including after the dialog is shown.
        return false;
    }
}
