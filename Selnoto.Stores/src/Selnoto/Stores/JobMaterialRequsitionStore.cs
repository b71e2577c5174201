/*
 * Removes a job requisition's items before the requisition itself is deleted.
 */
using Selnoto.Classes;
using ObmeLor.Core;

namespace Selnoto.Stores
{
    public class JobMaterialRequsitionStore : BaseStore<JobRequisition>
    {
        protected override void BeforeDelete(JobRequisition entity)
        {
            base.BeforeDelete(entity);
            // Each item whose Requisition ID matches is deleted one at a time through the
            // JobRequisitionItem sub-store, not through this store.
            var items = Provider.Load<JobRequisitionItem>(FilterBuilder.IsEqualTo(Filter<JobRequisitionItem>.Where(x => x.Requisition.ID), entity.ID), null, null);
            foreach (var item in items)
            {
                FindSubStore<JobRequisitionItem>().Delete(item, "");
            }
        }
    }
}
