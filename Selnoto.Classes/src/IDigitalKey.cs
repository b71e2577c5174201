using System.Net.NetworkInformation;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// The values needed to reach a device key. Service and Characteristic name the endpoint on the
    /// device, and MacAddress identifies the device.
    /// </summary>
    public interface IDigitalKey: IEntity
    {
        
        /// <summary>
        /// Gets or Sets the Code for the DigitalKey device
        /// </summary>
        string Code { get; set; }
        
        /// <summary>
        /// Gets or Sets the Name for the DigitalKey device
        /// </summary>
        string Name { get; set; }
        
        /// <summary>
        /// Gets or Sets the Vendor/Model combination for the DigitalKey device
        /// </summary>
        string Model { get; set; }
        
        /// <summary>
        /// Gets or Sets the MacAddress for the DigitalKey device
        /// </summary>
        string MacAddress { get; set; }

        /// <summary>
        /// Gets or Sets the Service for the DigitalKey device
        /// </summary>
        string Service { get; set; }
        
        /// <summary>
        /// Gets or Sets the Characteristic for the DigitalKey device
        /// </summary>
        string Characteristic { get; set; }
        
        /// <summary>
        /// Gets or Sets the Key for the DigitalKey device
        /// </summary>
        string Key { get; set; }
        
        /// <summary>
        /// Gets or Sets the Active flag for the DigitalKey device
        /// </summary>
        bool Active { get; set; }
    }
}
