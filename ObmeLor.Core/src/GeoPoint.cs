using System;
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

/// <summary>
/// Represents a location on earth using latitude and longitude
/// </summary>
public class GeoPoint
{
    public GeoPoint(double latitude = 0, double longitude = 0)
    {
        Latitude = latitude;
        Longitude = longitude;
    }

    /// <summary>
    /// The longitude of the point in degrees. Angles east (clockwise) of Null Island (0N,0E) are positive,
    /// angles West (counter-clockwise) are negative.
    /// </summary>
    public double Longitude { get; set; }
    
    /// <summary>
    /// The latitude of the point in degrees. Angles north of Null Island (0N,0E) are positive, angles south are
    /// negative.
    /// </summary>
    public double Latitude { get; set; }

    public GeoPoint Copy()
    {
        return new GeoPoint(Latitude, Longitude);
    }

    /// <summary>
    /// A spherical radius in meters, used only by Move.
    /// </summary>
    private static double WGS84_RADIUS = 6370997.0;

    private static double EarthCircumference = 2.0 * WGS84_RADIUS * Math.PI;

    public static double DistanceBetween(GeoPoint from, GeoPoint to, UnitOfLength? unitOfLength = null)
    {
        var fromLatRad = Math.PI * from.Latitude / 180.0;
        var toLatRad = Math.PI * to.Latitude / 180.0;
        // Difference in degrees; it is converted to radians on the next line.
        var dLongRad = from.Longitude - to.Longitude;
        var dDeg = Math.PI * dLongRad / 180.0;

        // Spherical law of cosines: this is the cosine of the central angle between the points.
        var dist = Math.Sin(fromLatRad) * Math.Sin(toLatRad) +
                   Math.Cos(fromLatRad) * Math.Cos(toLatRad) * Math.Cos(dDeg);

        // Rounding can push the cosine slightly above 1 for identical points, so it is clamped
        // to the valid range before Acos.
        dist = Math.Acos(Math.Clamp(dist, -1.0, 1.0));
        dist = dist * 180.0 / Math.PI;
        // Degrees of arc to statute miles: 60 nautical miles per degree times 1.1515 miles per
        // nautical mile, so 1 degree is about 69.09 miles.
        dist = dist * 60 * 1.1515;

        // Kilometers are the default unit when none is given.
        return (unitOfLength ?? UnitOfLength.Kilometers).ConvertFromMiles(dist);
    }

    public double DistanceTo(GeoPoint to, UnitOfLength? unitOfLength = null)
    {
        return DistanceBetween(this, to, unitOfLength);
    }

    public GeoPoint Move(double mEastWest, double mNorthSouth)
    {
        // Meters per degree of latitude, about 111,194 for this radius.
        var meter = EarthCircumference / 360.0;
        var cosLat = Math.Cos(Latitude * Math.PI / 180.0);
        // A degree of longitude shrinks with the cosine of latitude, e.g. about 55,597 m at 60
        // degrees; at the poles this is zero and the longitude becomes infinite.
        var meter2 = meter * cosLat;

        var newLat = Latitude + mNorthSouth * (1 / meter);
        var newLong = Longitude + mEastWest * (1 / meter2);
        return new GeoPoint(newLat, newLong);
    }
}
