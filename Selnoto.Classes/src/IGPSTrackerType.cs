using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Unknown is last, not first, so the default (0) is Bluetooth.
    /// </summary>
    public enum GPSTrackerDeviceType
    {
        Bluetooth,
        Sigfox,
        IOT,
        Unknown
    }

    /// <summary>
    /// The capabilities and settings shared by all trackers of one type.
    /// </summary>
    public interface IGPSTrackerType: IEntity
    {
        
        /// <summary>
        /// Gets or Sets the Description for the TrackerType device
        /// </summary>
        string Description { get; set; }
        
        /// <summary>
        /// Gets or Sets the Power source for the TrackerType device
        /// </summary>
        GPSTrackerPowerTypeLink Power { get; set; }
        
        /// <summary>
        /// Gets or Sets the Battery calculation based on the payload
        /// </summary>
        
        string BatteryFormula { get; set; }
        
        /// <summary>
        /// Gets or Sets the Connectivity type for the TrackerType device
        /// </summary>
        GPSTrackerConnectivityTypeLink Connectivity { get; set; }
        
        /// <summary>
        /// Gets or Sets the LocationType for the TrackerType device
        /// </summary>
        GPSTrackerLocationTypeLink LocationType { get; set; }
    }
}
