using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// An area always sits within one warehouse.
    /// </summary>
    public interface IStockArea: IEntity
    {
        /// <summary>
        /// Gets or Sets the Code for the Stock Area
        /// </summary>
        string Code { get; set; }
        
        /// <summary>
        /// Gets or Sets the Description for the Stock Area
        /// </summary>
        string Description { get; set; }
        
        /// <summary>
        /// Gets or Sets the Warehouse this area belongs to
        /// </summary>
        StockWarehouseLink Warehouse { get; set; }
    }

}
