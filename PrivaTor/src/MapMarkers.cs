/*
 * Map marker data with coordinates held as strings and a label that defaults to empty. The two
 * subclasses differ only by type.
 */
namespace PrivaTor
{
    public abstract class AbstractMapMarker
    {
        public string Longitude { get; set; }
        public string Latitude { get; set; }

        public string Label { get; set; } = "";
    }

    public class SiteMapMarker : AbstractMapMarker
    {

    }

    public class AssetMapMarker : AbstractMapMarker
    {

    }
}
