// Stand-in for Geocoding.Core and Geocoding.Google (a client of Google's geocoding web service, not served): a plain stand-in whose geocoder finds no addresses.
namespace Geocoding
{
    public class Location
    {
        public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class Bounds
    {
        public Bounds(Location southWest, Location northEast) { SouthWest = southWest; NorthEast = northEast; }
        public Location SouthWest { get; }
        public Location NorthEast { get; }
    }

    public abstract class Address
    {
        protected Address(string formattedAddress, Location coordinates) { FormattedAddress = formattedAddress; Coordinates = coordinates; }
        public string FormattedAddress { get; }
        public Location Coordinates { get; }
    }

    public interface IGeocoder
    {
        Task<IEnumerable<Address>> GeocodeAsync(string address, CancellationToken cancellationToken = default);
    }
}

namespace Geocoding.Google
{
    public class GoogleAddress : Address
    {
        public GoogleAddress(string formattedAddress, Location coordinates, Bounds bounds) : base(formattedAddress, coordinates) { Bounds = bounds; }
        public Bounds Bounds { get; }
    }

    public class GoogleGeocoder : IGeocoder
    {
        public GoogleGeocoder(string apiKey) { ApiKey = apiKey; }
        public string ApiKey { get; }

        /// <summary>The stand-in reaches no geocoding service: it finds no addresses.</summary>
        public Task<IEnumerable<Address>> GeocodeAsync(string address, CancellationToken cancellationToken = default) => Task.FromResult(Enumerable.Empty<Address>());
    }
}
