using System;
using System.Net.NetworkInformation;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Office (0) is the default location type.
    /// </summary>
    public enum GPSLocationType
    {
        Office,
        Job,
        Supplier,
        Employee,
        Other = Office, Client = Job, ManualVerification = Supplier, ClientEmployee = Employee
    }

    /// <summary>
    /// Latitude and Longitude give a point; Geofence holds the polygon as text.
    /// </summary>
    public interface IGeoFence
    {
        /// <summary>
        /// Gets or Sets the ID for the GeoFence
        /// </summary>
        Guid ID { get; set; }
        
        /// <summary>
        /// Gets or Sets the Code for the GeoFence
        /// </summary>
        String Code { get; set; }
        
        /// <summary>
        /// Gets or Sets the Name for the GeoFence
        /// </summary>
        String Name { get; set; }
        
        /// <summary>
        /// Gets or Sets the Street for the GeoFence
        /// </summary>
        String Street { get; set; }
        
        /// <summary>
        /// Gets or Sets the City for the GeoFence
        /// </summary>
        String City { get; set; }
        
        /// <summary>
        /// Gets or Sets the State for the GeoFence
        /// </summary>
        String State { get; set; }
        
        /// <summary>
        /// Gets or Sets the Country for the GeoFence
        /// </summary>
        String Country { get; set; }
        
        /// <summary>
        /// Gets or Sets the PostCode for the GeoFence
        /// </summary>
        String PostCode { get; set; }
        
        /// <summary>
        /// Gets or Sets the GeoFence Latitude Coordinate
        /// </summary>
        Double Latitude { get; set; }
        
        /// <summary>
        /// Gets or Sets the GeoFence Longtitude Coordinate
        /// </summary>
        Double Longitude { get; set; }
        
        /// <summary>
        /// Gets or Sets the GeoFence polygon string
        /// </summary>
        String Geofence { get; set; }

        /// <summary>
        /// Gets or Sets the location type
        /// </summary>
        GPSLocationType Type { get; set; }
    }
}
