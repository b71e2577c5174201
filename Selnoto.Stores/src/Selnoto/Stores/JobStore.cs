/*
 * Handles the side effects of saving and deleting jobs. A new job, one with an empty ID, takes the
 * default job status. A job with no account gets one from its customer, preferring the customer's
 * own linked account. After a job's first save, a default Estimate scope is created and linked
 * back to it. Deleting a job also deletes its setouts.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

using System;
using System.Linq;
using System.Linq.Expressions;

namespace Selnoto.Stores
{
    public class JobStore : ScheduleActionStore<Job>
    {
        protected override void BeforeSave(Job entity)
        {
            base.BeforeSave(entity);
            // An empty ID marks a job that has not yet been stored.
            if (entity.ID == Guid.Empty)
            {
                // Only the ID column is queried, so the status object carries little beyond its
                // ID. If no status is marked default, the job's status is left unchanged.
                var defaultStatus = Provider.Query<JobStatus>(
                        FilterBuilder.IsEqualTo<JobStatus, bool>(Filter<JobStatus>.Where(x => x.Default), true),
                        Columns.None<JobStatus>().Add(x => x.ID)
                    ).Rows.FirstOrDefault()?.ToObject<JobStatus>();
                if (defaultStatus is not null)
                    entity.JobStatus.CopyFrom(defaultStatus);
            }

            if (!entity.Account.IsValid() && entity.Customer.IsValid())
            {
                Customer? account = null;
                // Example: the job's customer C has account A, so the account becomes A. If C has
                // no valid account, or A cannot be loaded, C itself is used.
                var cust = Provider.Load<Customer>(FilterBuilder.IsEqualTo(Filter<Customer>.Where(x => x.ID), entity.Customer.ID)).FirstOrDefault();
                if (cust is not null)
                {
                    account = cust;
                    if (cust.Account.IsValid())
                    {
                        var aAcc = Provider.Load<Customer>(FilterBuilder.IsEqualTo(Filter<Customer>.Where(x => x.ID), cust.Account.ID)).FirstOrDefault();
                        if (aAcc is not null)
                            account = aAcc;
                    }
                }

                // If the customer cannot be loaded, the account is synchronised with a blank
                // Customer.
                entity.Account.Synchronise(account ?? new Customer());
            }


        }

        protected override void AfterSave(Job entity)
        {
            base.AfterSave(entity);
            // An original value on ID means the ID changed during this save.
            if (entity.HasOriginalValue(x => x.ID))
            {
                // This is a new job, and we should create a default scope for it.
                CreateDefaultScope(entity);
            }
        }

        private void CreateDefaultScope(Job job)
        {
            var defaultScope = new JobScope()
            {
                Description = "Default Scope",
                Type = JobScopeType.Estimate,
            };
            defaultScope.Job.ID = job.ID;
            // The scope is saved first so its ID exists before the job is linked to it.
            FindSubStore<JobScope>().Save(defaultScope, "Created automatically on job creation.");

            // A fresh Job carrying only the ID and the DefaultScope link is saved, rather than the
            // whole entity.
            Job update = new Job().SetID(job.ID);
            update.DefaultScope.ID = defaultScope.ID;
            Provider.Save(update);

            // The in-memory job is updated as well, so the caller sees the new link.
            job.DefaultScope.ID = defaultScope.ID;
        }

        protected override void AfterDelete(Job entity)
        {
            base.AfterDelete(entity);
            var store = FindSubStore<Setout>();
            // Setouts whose Job.ID matches are queried and deleted through the setout store, with
            // an audit note.
            store.Delete(store.Query(FilterBuilder.IsEqualTo<Setout, Guid>(Filter<Setout>.Where(x => x.Job.ID), entity.ID)).ToObjects<Setout>(), "Cascaded Delete from Job");
        }
    }

}
