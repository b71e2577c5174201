using System;

using ObmeLor.Core;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selnoto.Classes
{
    /// <summary>
    /// An inactive status is kept for existing records rather than deleted.
    /// </summary>
    public interface ICustomerStatus
    {
        /// <summary>
        /// Gets or Sets the code for the customer status
        /// </summary>
        String Code { get; set; }

        /// <summary>
        /// Gets or Sets the descrption for the customer status
        /// </summary>
        String Description { get; set; }

        /// <summary>
        /// Gets or Sets whether the customer status is active
        /// </summary>
        bool Active { get; set; }
    }
}
