using System;
using ObmeLor.Core;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selnoto.Classes
{
    /// <summary>
    /// An inactive status is kept for existing records rather than deleted.
    /// </summary>
    public interface ISupplierStatus
    {
        /// <summary>
        /// Gets or Sets the code for the supplier status
        /// </summary>
        String Code { get; set; }

        /// <summary>
        /// Gets or Sets the descrption for the supplier status
        /// </summary>
        String Description { get; set; }

        /// <summary>
        /// Gets or Sets whether the supplier status is active
        /// </summary>
        bool Active { get; set; }
    }
}
