/*
 * Pairs a customer with a product and a discount value held as a double.
 */
using ObmeLor.Core;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selnoto.Classes
{
    public interface ICustomerProduct
    {
        CustomerLink Customer { get; set; }
        
        ProductLink Product { get; set; }
        
        double Discount { get; set; }        
    }
}
