/*
 * Pairs a customer with an activity and the ActivityCharge for that pairing.
 */
using ObmeLor.Core;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selnoto.Classes
{
    public interface ICustomerActivity
    {
        CustomerLink Customer { get; set; }
        ActivityLink Activity { get; set; }
        ActivityCharge Charge { get; set; }
    }
}
