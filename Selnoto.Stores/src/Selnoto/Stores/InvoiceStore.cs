/*
 * Fills in missing values on invoices before they are saved. A new invoice without a status gets
 * the default status for its type. The approval date is stamped when an approved status is first
 * set. A missing customer is taken from the linked job's account, or from the job's customer.
 */
using System;
using System.Linq;

using ObmeLor.Core;

using Selnoto.Classes;

namespace Selnoto.Stores
{
    public class InvoiceStore : BaseStore<Invoice>
    {
        protected override void BeforeSave(Invoice entity)
        {
            base.BeforeSave(entity);
            // Only new invoices (empty ID) with no valid status get a default. Progress claims
            // look up the status flagged ProgressClaimDefault, and every other type looks up the
            // one flagged ServiceDefault.
            if (entity.ID == Guid.Empty && !entity.Status.IsValid())
            {
                var filter = entity.Type == InvoiceType.ProgressClaim
                    ? FilterBuilder.IsEqualTo(Filter<InvoiceStatus>.Where(x => x.ProgressClaimDefault), true)
                    : FilterBuilder.IsEqualTo(Filter<InvoiceStatus>.Where(x => x.ServiceDefault), true);
                // The first matching row is used; if no status matches, the status stays unset and
                // the save carries on.
                var type = Provider.Query<InvoiceStatus>(
                        filter,
                        Columns.Required<InvoiceStatus>(),
                        null,
                        null
                    )?.Rows
                    ?.FirstOrDefault()
                    ?.ToObject<InvoiceStatus>();
                if (type != null)
                {
                    entity.Status.CopyFrom(type);
                }
            }

            // A recorded original status ID means the status changed in this save; together with
            // new records, this covers each point where approval can first apply. An approval date
            // that is already set is kept.
            if (entity.HasOriginalValue(x => x.Status.ID) || entity.ID == Guid.Empty)
            {
                if(entity.Status.Approved && entity.ApprovedDate == DateTime.MinValue) entity.ApprovedDate = DateTime.Now;
                
            }

            if (!entity.Customer.IsValid() & entity.Job.IsValid())
            {
                var job = Provider.Query<Job>(
                        FilterBuilder.IsEqualTo(Filter<Job>.Where(x => x.ID), entity.Job.ID),
                        Columns.None<Job>()
                            .Add(x => x.Account.ID)
                            .Add(x => x.Account.Deleted)
                            .Add(x => x.Customer.ID),
                        null,
                        null
                    )?.Rows
                    ?.FirstOrDefault()
                    ?.ToObject<Job>();
                // The job's account wins over its customer: a valid account gives its ID,
                // otherwise the job's customer ID is used.
                if (job != null)
                    entity.Customer.ID = job.Account.IsValid() ? job.Account.ID : job.Customer.ID;
            }
        }
    }
}
