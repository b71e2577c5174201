// Stand-in for Nominatim.API (a client of the Nominatim geocoding web service, not served): a plain stand-in whose geocoder finds no places.
using Nominatim.API.Interfaces;
using Nominatim.API.Models;

namespace Nominatim.API.Interfaces
{
    public interface INominatimWebInterface
    {
        IHttpClientFactory HttpClientFactory { get; }
    }
}

namespace Nominatim.API.Web
{
    public class NominatimWebInterface : INominatimWebInterface
    {
        /// <summary>
        /// Only kept here; the real interface sends its requests through this factory.
        /// </summary>
        public NominatimWebInterface(IHttpClientFactory httpClientFactory) { HttpClientFactory = httpClientFactory; }
        public IHttpClientFactory HttpClientFactory { get; }
    }
}

namespace Nominatim.API.Models
{
    public struct BoundingBox
    {
        public double minLatitude { get; set; }
        public double maxLatitude { get; set; }
        public double minLongitude { get; set; }
        public double maxLongitude { get; set; }
    }

    public class GeocodeResponse
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public BoundingBox? BoundingBox { get; set; }
        public string DisplayName { get; set; } = "";
    }

    public class ForwardGeocodeRequest
    {
        public string? StreetAddress { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? PostalCode { get; set; }
        public string? Country { get; set; }
        public bool ShowExtraTags { get; set; }
        public bool ShowAlternativeNames { get; set; }
        public bool ShowGeoJSON { get; set; }
    }
}

namespace Nominatim.API.Geocoders
{
    public class ForwardGeocoder
    {
        public ForwardGeocoder(INominatimWebInterface webInterface) { WebInterface = webInterface; }
        public INominatimWebInterface WebInterface { get; }

        /// <summary>The stand-in reaches no geocoding service: it finds no places.</summary>
        public Task<GeocodeResponse[]> Geocode(ForwardGeocodeRequest request) => Task.FromResult(Array.Empty<GeocodeResponse>());
    }
}
