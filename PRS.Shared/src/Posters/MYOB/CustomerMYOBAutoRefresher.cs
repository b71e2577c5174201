/*
 * Decides whether an edited customer must be posted again, by checking for recorded original
 * values on its name, code, ABN, default contact and address fields, then, for a status change,
 * comparing the Active flags of the old and new statuses read from the database.
 */
using System.Linq;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared.Posters.MYOB;

public class CustomerMYOBAutoRefresher : IAutoRefresher<Customer>
{
    public bool ShouldRepost(Customer customer)
    {
        // One changed field here is enough, and this path needs no database access.
        if (customer.HasOriginalValue(x => x.Name) || customer.HasOriginalValue(x => x.Code) || 
            customer.HasOriginalValue(x => x.ABN) || customer.DefaultContact.HasOriginalValue(x => x.ID) ||
            customer.Delivery.HasOriginalValue(x => x.Street) || customer.Delivery.HasOriginalValue(x => x.City) || 
            customer.Delivery.HasOriginalValue(x => x.State) || customer.Delivery.HasOriginalValue(x => x.PostCode) ||
            customer.Postal.HasOriginalValue(x => x.Street) || customer.Postal.HasOriginalValue(x => x.City) || 
            customer.Postal.HasOriginalValue(x => x.State) || customer.Postal.HasOriginalValue(x => x.PostCode)
           )
        {
            return true;   
        }
        
        // Check if the customer status has changed
        if (customer.CustomerStatus.HasOriginalValue(x => x.ID))
        {
            var originalId = customer.CustomerStatus.GetOriginalValue(x => x.ID);
            var newId = customer.CustomerStatus.ID;

            // Loads only ID and Active for both statuses in a single query.
            var status = DbFactory
                .NewProvider(Logger.Main)
                .Query<CustomerStatus>(Filter<CustomerStatus>.Where(x => x.ID).IsEqualTo(originalId).Or(x => x.ID).IsEqualTo(newId),
                    Columns.None<CustomerStatus>().Add(x => x.ID).Add(x => x.Active)).ToArray<CustomerStatus>();
            // Fewer than two rows, as when both IDs are equal, means false; the comparison is
            // symmetric, so row order doesn't matter.
            if (status.Length == 2 && status[0].Active != status[1].Active)
            {
                return true;
            }
        }

        return false;
    }
}
