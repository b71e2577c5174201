/*
 * Decides whether a point lies inside a polygon of latitude/longitude vertices, or within some
 * distance of it. Near checks Contains first. Otherwise it compares DistanceToBorder, which
 * measures through GeoPoint.DistanceBetween, against a threshold in meters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core;

public class GeoFenceDefinition
{
    /// <summary>
    /// The points of the polygon that form the fence
    /// </summary>
    public List<GeoPoint> Coordinates { get; set; } = new List<GeoPoint>();

    public bool Near(GeoPoint p, double threshold_meters)
    {
        // With fewer than two vertices there is no usable border. Returning here also keeps
        // DistanceToBorder from calling Min on an empty list, which throws.
        if (Coordinates.Count < 2)
        {
            return false;
        }
        if (Contains(p))
        {
            return true;
        }
        return DistanceToBorder(p) <= threshold_meters;
    }

    /// <summary>
    /// Calculates the distance in meters to the nearest border segment
    /// </summary>
    public double DistanceToBorder(GeoPoint p)
    {
        var distances = new List<double>();

        for (var i = 0; i < Coordinates.Count; i++)
        {
            // Starting from the last vertex adds the closing edge from the last point back to the
            // first.
            var a = i == 0 ? Coordinates[^1] : Coordinates[i - 1];
            var b = Coordinates[i];

            var dx = b.Latitude - a.Latitude;
            var dy = b.Longitude - a.Longitude;
            var px = p.Latitude - a.Latitude;
            var py = p.Longitude - a.Longitude;

            var denominator = dx * dx + dy * dy;
            // t projects p onto segment a–b in plain degree coordinates and is clamped to [0,1] so
            // the nearest point stays on the segment. For example, a=(0,0), b=(0,2) and p=(1,1)
            // give denominator 4, t=0.5 and nearest=(0,1). A zero-length segment falls back to a
            // itself.
            var t = denominator != 0 ? Math.Clamp((px * dx + py * dy) / denominator, 0, 1) : 0;

            var nearest = new GeoPoint(a.Latitude + t * dx, a.Longitude + t * dy);
            // DistanceBetween defaults to kilometers, so multiplying by 1000 gives meters.
            distances.Add(GeoPoint.DistanceBetween(p, nearest) * 1000);
        }

        return distances.Min();
    }

    /// <summary>
    /// Uses Ray tracing to determine if the point is contained within the polygon
    /// </summary>
    public bool Contains(GeoPoint p)
    {
        if (Coordinates.Count < 2)
        {
            return false;
        }
        var lonMin = Coordinates[0].Longitude;
        var lonMax = Coordinates[0].Longitude;
        var latMin = Coordinates[0].Latitude;
        var latMax = Coordinates[0].Latitude;
        for (var i = 1; i < Coordinates.Count; i++)
        {
            var q = Coordinates[i];
            lonMin = Math.Min(q.Longitude, lonMin);
            lonMax = Math.Max(q.Longitude, lonMax);
            latMin = Math.Min(q.Latitude, latMin);
            latMax = Math.Max(q.Latitude, latMax);
        }

        // The bounding-box check rejects points plainly outside before the crossing test runs.
        if (p.Longitude < lonMin || p.Longitude > lonMax || p.Latitude < latMin || p.Latitude > latMax)
        {
            return false;
        }

        var inside = false;
        for (int i = 0, j = Coordinates.Count - 1; i < Coordinates.Count; j = i++)
        {
            // Even-odd rule: each edge that straddles p's latitude and crosses east of p toggles
            // inside. An edge with equal latitudes fails the straddle test, so the division never
            // sees a zero denominator.
            if (Coordinates[i].Latitude > p.Latitude != (Coordinates[j].Latitude > p.Latitude) &&
                p.Longitude < (Coordinates[j].Longitude - Coordinates[i].Longitude) *
                (p.Latitude - Coordinates[i].Latitude) / (Coordinates[j].Latitude - Coordinates[i].Latitude) +
                Coordinates[i].Longitude)
            {
                inside = !inside;
            }
        }

        return inside;
    }
}
