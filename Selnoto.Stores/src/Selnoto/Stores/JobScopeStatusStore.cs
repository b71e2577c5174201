/*
 * Keeps each of the three default flags on job scope statuses (contract, variation, adjustment)
 * held by a single status. Before a status is saved, the other statuses matched by the
 * default-flag filter are loaded. A flag that is set on the saving status is cleared from those
 * others, and a flag left unset is forced on when no other status holds it. Any statuses changed
 * this way are written back before the entity itself is saved.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using System.Linq;

namespace Selnoto.Stores
{
    internal class JobScopeStatusStore : BaseStore<JobScopeStatus>
    {
        protected override void BeforeSave(JobScopeStatus entity)
        {
            base.BeforeSave(entity);
            // Loads the other statuses (any ID except the one being saved) that match the
            // default-flag filter, as full objects, so their flags can be edited and saved back.
            var status = Provider.Query<JobScopeStatus>(
                    FilterBuilder.IsNotEqualTo(Filter<JobScopeStatus>.Where(x => x.ID), entity.ID).And(
                        FilterBuilder.IsEqualTo(
                            FilterBuilder.IsEqualTo(
                                FilterBuilder.IsEqualTo(
                                    Filter<JobScopeStatus>.Where(x => x.ContractDefault),
                                    true
                                ).Or(x => x.VariationDefault),
                                true
                            ).Or(x => x.AdjustmentDefault),
                            true
                        )
                    ),
                    null,
                    null,
                    null
                )
                .ToObjects<JobScopeStatus>()
                .ToList();
            /*If the current contract default status makes the contract default..*/
            var contractDefaults = status.Where(x => x.ContractDefault);
            // Example: saving status B with ContractDefault on while A holds it clears A's flag.
            // Saving B with it off while no other status holds it turns B's flag on, so the first
            // status saved becomes the default.
            if (entity.ContractDefault)
                /*... and a default exists that isnt this, remove the default from the other non-current.*/
                foreach (var vm in contractDefaults)
                    vm.ContractDefault = false;
            /*Only if there are no other default statuses, make this default.*/
            else if (!contractDefaults.Any()) entity.ContractDefault = true;

            var variationDefaults = status.Where(x => x.VariationDefault);
            // The same rule as the contract default, applied to the variation flag and, below, to
            // the adjustment flag.
            if (entity.VariationDefault)
            foreach (var vm in variationDefaults)
                vm.VariationDefault = false;
            else if (!variationDefaults.Any()) entity.VariationDefault = true;

            var adjustmentDefaults = status.Where(x => x.AdjustmentDefault);
            if (entity.AdjustmentDefault)
            foreach (var vm in adjustmentDefaults)
                vm.AdjustmentDefault = false;
            else if(!adjustmentDefaults.Any()) entity.AdjustmentDefault = true;

            // Only the statuses whose flags were cleared above are saved.
            Provider.Save(status.Where(x => x.IsChanged()));
        }
    }
}
