using System;

using System.ComponentModel;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Describes a quote status.
    /// </summary>
    public interface IQuoteStatus : IEntity
    {
        /// <summary>
        /// Gets or Sets the Description for the Quote Status
        /// </summary>
        String Description { get; set; }
        
        /// <summary>
        /// Gets or Sets the active status for the quote Status
        /// </summary>
        bool Active { get; set; }
    }
}
