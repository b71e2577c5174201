/*
 * Keeps a discount group's supplier discounts as one general row with an empty job ID plus an
 * optional per-job override. Both methods first run one query that loads the group's general row
 * and the given job's row together, then pick each one out of that result. A job override is
 * written only when the wanted value differs from the general value by more than 0.00001.
 * CreateDiscount also deletes an existing override when the values match.
 */
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

internal static class JobDiscountHelper
{
    public static void PopulateDiscount(Guid jobId, SupplierDiscountGroup group, SupplierDiscountGroupIntegrationSource mapping)
    {
        var value = mapping.Discount;
        // The filter matches the group ID and either the given job ID or an empty job ID.
        var discounts = Client.Query<SupplierDiscount>(
            FilterBuilder.IsEqualTo<SupplierDiscount, Guid>(Filter<SupplierDiscount>.Where(x => x.Group.ID), group.ID)
                .And(
                    FilterBuilder.IsEqualTo<SupplierDiscount, Guid>(
                        FilterBuilder.IsEqualTo<SupplierDiscount, Guid>(Filter<SupplierDiscount>.Where(x => x.Job.ID), jobId)
                            .Or(x => x.Job.ID),
                        Guid.Empty)),
            Columns.Local<SupplierDiscount>()
        ).ToObjects<SupplierDiscount>().ToArray();
        
        var generalDiscount =
            discounts.FirstOrDefault(x => x.Job.ID == Guid.Empty);
        // With no general row yet, the mapping value becomes the general value and no job override
        // is made.
        if (generalDiscount == null)
        {
            generalDiscount = new SupplierDiscount();
            generalDiscount.Group.ID = group.ID;
            generalDiscount.Value = value;
            Client.Save(generalDiscount, "Created by QUARAVEL Mapping Window");
        }
        else
        {
            // A value of 0.1 against a general 0.1 falls within the tolerance, so nothing is
            // saved.
            if (value.IsEffectivelyEqual(generalDiscount.Value, 0.00001F))
                return;
            
            var jobDiscount =
                discounts.FirstOrDefault(x => x.Job.ID == jobId);
            if (jobDiscount == null)
            {
                jobDiscount = new SupplierDiscount();
                jobDiscount.Group.ID = group.ID;
                jobDiscount.Job.ID = jobId;
            }
            jobDiscount.Value = value;
            // Skips the save when an existing override already holds this value.
            if(jobDiscount.IsChanged())
                Client.Save(jobDiscount, "Updated from QUARAVEL Mapping Window");
        }
    }

    public static void CreateDiscount(Guid jobId, SupplierDiscountGroupLink group, double value)
    {
        var discounts = Client.Query<SupplierDiscount>(
            FilterBuilder.IsEqualTo<SupplierDiscount, Guid>(Filter<SupplierDiscount>.Where(x => x.Group.ID), group.ID)
                .And(
                    FilterBuilder.IsEqualTo<SupplierDiscount, Guid>(
                        FilterBuilder.IsEqualTo<SupplierDiscount, Guid>(Filter<SupplierDiscount>.Where(x => x.Job.ID), jobId)
                            .Or(x => x.Job.ID),
                        Guid.Empty)),
            Columns.Local<SupplierDiscount>()
        ).Rows.ToArray<SupplierDiscount>();
        
        var generalDiscount =
            discounts.FirstOrDefault(x => x.Job.ID == Guid.Empty);

        // A missing general row is saved without a value being set, and the comparison below uses
        // its default Value.
        if (generalDiscount == null)
        {
            generalDiscount = new SupplierDiscount();
            generalDiscount.Group.ID = group.ID;
            Client.Save(generalDiscount, "Created by BOM Import");
        }

        var jobDiscount =
            discounts.FirstOrDefault(x => x.Job.ID == jobId);
        
        // An override equal to the general value adds nothing, so an existing one is removed.
        // Otherwise the override is created or updated and saved without a change check.
        if (value.IsEffectivelyEqual(generalDiscount.Value, 0.00001F))
        {
            if (jobDiscount != null)
            {
                Client.Delete(jobDiscount, "Merged with General Discount");
            }
        }
        else
        {
            if (jobDiscount == null)
            {
                jobDiscount = new SupplierDiscount();
                jobDiscount.Group.ID = group.ID;
                jobDiscount.Job.ID = jobId;
            }

            jobDiscount.Value = value;
            Client.Save(jobDiscount, "Created by BOM Import");
        }
    }
}
