/*
 * Overrides AfterSave for job requisitions, but only calls the inherited
 * JobMaterialRequsitionStore behaviour.
 */
using System.Linq.Expressions;

using Selnoto.Classes;
using Selnoto.Stores;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

namespace PRSStores
{
    public class JobRequisitionStore : JobMaterialRequsitionStore
    {
        protected override void AfterSave(JobRequisition entity)
        {
            base.AfterSave(entity);
        }
    }
}
