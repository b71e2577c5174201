using System;
using System.ComponentModel.DataAnnotations;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Codes are tied to a factory activity.
    /// </summary>
    public interface IManufacturingLostTime: IEntity
    {
        /// <summary>
        /// The unique lost time code
        /// </summary>
        String Code { get; set; }
        
        /// <summary>
        /// The description of the lost time. This is the human readable identifier
        /// </summary>
        String Description { get; set; }
        
        /// <summary>
        /// The factory activity this lost time reason is for
        /// </summary>
        ActivityLink Activity { get; set; }
    }
}
