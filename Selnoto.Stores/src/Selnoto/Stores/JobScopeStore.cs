/*
 * Fills in derived values and defaults on job scopes, and links new scopes to job activities and
 * cost centres. Before saving, a cost scope with a rate has its ExTax recomputed. A new scope
 * receives the default status for its type and the default tax code. A new cost or variation scope
 * with no retention rate also takes the job's retention rate. After saving, each scope whose ID
 * has an original value recorded gets one JobScopeActivity per job activity and one
 * JobScopeCostCentre per job cost centre.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnoto.Stores
{
    public class JobScopeStore : BaseStore<JobScope>
    {
        protected override void BeforeSave(JobScope entity)
        {
            base.BeforeSave(entity);
            // ExTax is recalculated only when the rate is non-zero; a zero rate leaves any ExTax
            // already on the entity. Example: Qty 3 and Rate 12.5 give ExTax 37.5.
            if (entity.Type == JobScopeType.Cost && !CoreUtils.IsEffectivelyEqual(entity.Rate, 0))
            {
                entity.ExTax = entity.Qty * entity.Rate;
            }

            if (entity.ID == Guid.Empty)
            {
                // Contract and cost scopes share the ContractDefault status, variations use
                // VariationDefault, and every other type uses AdjustmentDefault.
                var filter = entity.Type == JobScopeType.Contract || entity.Type == JobScopeType.Cost ?
                    FilterBuilder.IsEqualTo(Filter<JobScopeStatus>.Where(x => x.ContractDefault), true) :
                    entity.Type == JobScopeType.Variation ?
                    FilterBuilder.IsEqualTo(Filter<JobScopeStatus>.Where(x => x.VariationDefault), true) :
                    FilterBuilder.IsEqualTo(Filter<JobScopeStatus>.Where(x => x.AdjustmentDefault), true);
                var status = Provider.Query<JobScopeStatus>(
                        filter,
                        Columns.Required<JobScopeStatus>(),
                        null,
                        null
                    )?.Rows
                    ?.FirstOrDefault()
                    ?.ToObject<JobScopeStatus>();
                if (status != null)
                {
                    entity.Status.CopyFrom(status);
                }

                // When a default tax code exists, the first one found overwrites any tax code
                // already on the new scope.
                var taxCode = Provider.Query<TaxCode>(
                        FilterBuilder.IsEqualTo(Filter<TaxCode>.Where(x => x.Default), true),
                        null,
                        null,
                        null
                    )?.Rows
                    ?.FirstOrDefault()
                    ?.ToObject<TaxCode>();
                if (taxCode != null)
                {
                    entity.TaxCode.CopyFrom(taxCode);
                }

                // A zero retention rate counts as unset. Only then, and only for cost or variation
                // scopes on a valid job, is the rate copied from the job's retention.
                if ((entity.Type == JobScopeType.Cost || entity.Type == JobScopeType.Variation) && CoreUtils.IsEffectivelyEqual(entity.RetentionRate, 0) && entity.Job.IsValid())
                {
                    var job = Provider.Query<Job>(
                            FilterBuilder.IsEqualTo(Filter<Job>.Where(x => x.ID), entity.Job.ID),
                            Columns.None<Job>()
                                .Add(x => x.Retention.Rate),
                            null,
                            null
                        )?.Rows
                        ?.FirstOrDefault()
                        ?.ToObject<Job>();
                    if (job != null)
                    {
                        entity.RetentionRate = job.Retention.Rate;
                    }
                }
            }
        }

        protected override void AfterSave(IEnumerable<JobScope> entities)
        {
            // The sequence is materialised once, so base.AfterSave and the repeated filters below
            // all work on the same array rather than enumerating the input again.
            var _entities = entities.ToArray();
            base.AfterSave(_entities);
            // The outer Select runs once per job activity row and the inner one once per scope
            // with a recorded original ID. For example, 2 activities and 3 such scopes give 6
            // JobScopeActivity records, which SelectMany flattens into one save.
            Provider.Save<JobScopeActivity>(
                Provider.Query<Activity>(
                        FilterBuilder.IsEqualTo(Filter<Activity>.Where(x => x.IsJobActity), true),
                        Columns.None<Activity>()
                            .Add(x => x.ID),
                        null,
                        null
                    ).Rows.Select(row => _entities.Where(x => x.HasOriginalValue(e => e.ID)).Select(e =>
                        {
                            var jsa = new JobScopeActivity();
                            jsa.Job.ID = e.Job.ID;
                            jsa.Scope.ID = e.ID;
                            jsa.Activity.ID = row.Get<Activity, Guid>(x => x.ID);
                            return jsa;
                        }))
                    .SelectMany(x => x)
            );

            // The same cross product for cost centres flagged IsJobCostCentre: one
            // JobScopeCostCentre for each pairing of centre and qualifying scope.
            Provider.Save<JobScopeCostCentre>(
                Provider.Query<CostCentre>(
                        FilterBuilder.IsEqualTo(Filter<CostCentre>.Where(x => x.IsJobCostCentre), true),
                        Columns.None<CostCentre>()
                            .Add(x => x.ID),
                        null,
                        null
                    ).Rows.Select(row => _entities.Where(x => x.HasOriginalValue(e => e.ID)).Select(e =>
                        {
                            var jsa = new JobScopeCostCentre();
                            jsa.Job.ID = e.Job.ID;
                            jsa.Scope.ID = e.ID;
                            jsa.CostCentre.ID = row.Get<GLCode, Guid>(x => x.ID);
                            return jsa;
                        }))
                    .SelectMany(x => x)
            );
        }
    }
}
