using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Identified by code.
    /// </summary>
    public interface IOvertime
    {
        /// <summary>
        /// Gets or Sets the code for the overtime activity
        /// </summary>
        String Code { get; set; }
    }
}
