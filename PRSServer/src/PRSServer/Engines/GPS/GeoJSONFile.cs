/*
 * Models a GeoJSON feature collection, as it is read from a file through the Serialization helper,
 * and derives values from it. Geometry supplies plane points and a bounding box from the first
 * ring of its coordinate nesting. Properties turn the address fields into title-cased street and
 * suburb text.
 */
using System.Drawing;

using ObmeLor.Core;

namespace PRSServer.Engines.GPS;

public class GeoJSONCrsProperties
{
    public string Name { get; set; }
}

public class GeoJSONCrs
{
    public string Type { get; set; }
    public GeoJSONCrsProperties Properties { get; set; }
}
/// <seealso href="https://geojson.org/geojson-spec.html#multipolygon"/>
public class GeoJSONFeatureGeometry
{
    public string Type { get; set; }
    public List<List<List<List<float>>>> Coordinates { get; set; }

    public List<PointF> Points()
    {
        var result = new List<PointF>();
        // Only the first polygon's first ring is read, and a null list at any level yields no
        // points. Entries that do not have exactly two numbers are skipped, so a [x, y, z] triple
        // is dropped.
        foreach (var coordSet in Coordinates?.FirstOrDefault()?.FirstOrDefault() ?? new List<List<float>>())
        {
            if (coordSet.Count == 2)
            {
                result.Add(new PointF(coordSet[0], coordSet[1]));
            }
        }

        return result;
    }

    public Tuple<PointF, PointF> BoundingBox()
    {
        // The minimums start at float.MaxValue and the maximums at float.MinValue. With points
        // (1,5) and (3,2) the result is (1,2)-(3,5). With no points, the start values come back
        // unchanged.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var point in Points())
        {
            if (point.X < minX)
            {
                minX = point.X;
            }

            if (point.X > maxX)
            {
                maxX = point.X;
            }

            if (point.Y < minY)
            {
                minY = point.Y;
            }

            if (point.Y > maxY)
            {
                maxY = point.Y;
            }
        }

        return new Tuple<PointF, PointF>(new PointF(minX, minY), new PointF(maxX, maxY));
    }
}

public class GeoJSONFeatureProperties
{
    public int? Land_ID { get; set; }
    
    public string Road_Number_type { get; set; }
    public string Road_Number_1 { get; set; }
    public string Road_Number_2 { get; set; }
    public string Lot_Number { get; set; }
    public string Road_Name { get; set; }
    public string Road_Type { get; set; }
    public string Road_Suffix { get; set; }
    public string Locality { get; set; }
    public string View_Scale { get; set; }
    public double? ST_Area_Shape_ { get; set; }
    public double? ST_Perimeter_Shape_ { get; set; }

    public string Street()
    {
        List<string> strings = new List<string>();
        // A lot number takes the place of the road numbers. For example, Road_Number_1 "5",
        // Road_Number_2 "2", Road_Name "MAIN" and Road_Type "ROAD" give "5/2 Main Road", while
        // Lot_Number "12" gives "Lot 12 Main Road".
        if (string.IsNullOrWhiteSpace(Lot_Number))
        {
            if (!string.IsNullOrWhiteSpace(Road_Number_2))
            {
                strings.Add(Road_Number_1 + "/" + Road_Number_2);
            }
            else
            {
                strings.Add(Road_Number_1);
            }
        }
        else
        {
            strings.Add("LOT " + Lot_Number);
        }

        strings.Add(Road_Name);
        strings.Add(Road_Type);
        // Lowering the text first makes ToTitleCase act on all-caps input, which it would
        // otherwise leave unchanged. Casing follows the current culture.
        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(String.Join(" ", strings).ToLower());
    }

    public string Suburb()
    {
        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Locality?.ToLower() ?? "");
    }

    public string State()
    {
        return "";
    }

    public string Country => "";
}

public class GeoJSONFeature
{
    public string Type { get; set; }
    public GeoJSONFeatureProperties Properties { get; set; }
    public GeoJSONFeatureGeometry Geometry { get; set; }
}

public class GeoJSONFile
{
    public string Type { get; set; }
    public string Name { get; set; }
    public GeoJSONCrs Crs { get; set; }
    public List<GeoJSONFeature> Features { get; set; }

    public static GeoJSONFile Load(string filename)
    {
        // The stream is disposed once deserialization returns.
        using var stream = File.OpenRead(filename);
        return Serialization.Deserialize<GeoJSONFile>(stream);
    }
}
