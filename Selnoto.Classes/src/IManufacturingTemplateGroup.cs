using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    
    /// <summary>
    /// Codes are unique within this interface.
    /// </summary>
    public interface IManufacturingTemplateGroup: IEntity
    {
        /// <summary>
        /// The code for this Manufacturing Template Group - unique
        /// </summary>
        String Code { get; set; }
        
        /// <summary>
        /// The description of the group
        /// </summary>
        String Description { get; set; }
        
        /// <summary>
        /// The watermark image to show when stages are not ready (ie needs materials delivered)
        /// </summary>
        String Watermark { get; set; }
    }
}
