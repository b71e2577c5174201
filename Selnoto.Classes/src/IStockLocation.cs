using System;

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Code is human readable and used in barcodes.
    /// </summary>
    public interface IStockLocation: IEntity
    {
        /// <summary>
        /// The code for this location, this is human readable, and used in barcodes
        /// </summary>
        String Code { get; set; }
        
        /// <summary>
        /// The description for this location
        /// </summary>
        String Description { get; set; }

        /// <summary>
        /// If this is a job location, then the job that will use the stock in this location
        /// Null is not job allocated
        /// </summary>
        JobLink Job { get; set; }
        
        /// <summary>
        /// Is this location active? if not, it can't be allocated stock
        /// </summary>
        bool Active { get; set; }
    }
}
