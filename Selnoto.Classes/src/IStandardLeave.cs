using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// A fixed leave period that leave requests can refer to.
    /// </summary>
    public interface IStandardLeave
    {
        /// <summary>
        /// Gets or Sets the name of the standard leave type
        /// </summary>
        String Name { get; set; }

        /// <summary>
        /// Gets or Sets the start of the period
        /// </summary>
        DateTime From { get; set; }
        
        /// <summary>
        /// Gets or Sets the end of the period
        /// </summary>
        DateTime To { get; set; } 
    }
}
