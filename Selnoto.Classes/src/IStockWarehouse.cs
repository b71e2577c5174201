using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Only one warehouse is meant to be the default; this interface does not enforce that.
    /// </summary>
    public interface IStockWarehouse: IEntity
    {
        /// <summary>
        /// Gets or Sets the Code for the Warehouse
        /// </summary>
        String Code { get; set; }
        
        /// <summary>
        /// Gets or Sets the Description for the Warehouse
        /// </summary>
        String Description { get; set; }

        /// <summary>
        /// Gets or Sets the active flag for the Warehouse
        /// </summary>
        bool Active { get; set; }

        /// <summary>
        /// Gets or Sets the default warehouse flag for the Warehouse
        /// </summary>
        bool Default { get; set; }
    }
}
