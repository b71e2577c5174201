/*
 * Before an invoice status is saved, keeps the ServiceDefault and ProgressClaimDefault flags each
 * held by one status. Setting a flag on this status clears it from the others. Clearing it here
 * while no other status holds it sets it back.
 */
using ObmeLor.Core;
using ObmeLor.Database;
using Selnoto.Classes;
using System.Linq;

namespace Selnoto.Stores
{
    internal class InvoiceStatusStore: BaseStore<InvoiceStatus>
    {
        protected override void BeforeSave(InvoiceStatus entity)
        {
            base.BeforeSave(entity);

            // Loads every other status holding either flag; the status being saved is excluded by
            // its ID.
            var existingDefaults = Provider.Query<InvoiceStatus>(
                    Filter<InvoiceStatus>.Where(x => x.ID).IsNotEqualTo(entity.ID).And(
                        Filter<InvoiceStatus>.Where(x => x.ServiceDefault).IsEqualTo(true)
                            .Or(x => x.ProgressClaimDefault).IsEqualTo(true)))
                .ToObjects<InvoiceStatus>().ToList();

            //Deal with ServiceDefault

            var serviceDefaults = existingDefaults.Where(x => x.ServiceDefault);

            if (entity.ServiceDefault)
            {
                foreach (var serviceDefault in serviceDefaults)
                {
                    serviceDefault.ServiceDefault = false;
                }
            }
            else if (!serviceDefaults.Any())
            {
                // For example, unticking ServiceDefault on the only service default leaves it
                // ticked, since no other status holds the flag.
                entity.ServiceDefault = true;
            }
            
            var progressClaimDefaults = existingDefaults.Where(x => x.ProgressClaimDefault);
            
            if (entity.ProgressClaimDefault)
            {
                foreach (var progressClaimDefault in progressClaimDefaults)
                {
                    progressClaimDefault.ProgressClaimDefault = false;
                }
            }
            else if (!progressClaimDefaults.Any())
            {
                entity.ProgressClaimDefault = true;
            }
            
            // Only the other statuses whose flags were cleared here are saved.
            Provider.Save(existingDefaults.Where(x => x.IsChanged()));
        }
    }
}
