/*
 * After cost centres are saved, keeps the JobScopeCostCentre link records in step with each
 * centre's IsJobCostCentre flag. AfterSave runs the base handling first, then
 * UpdateJobScopeCostCentres, which looks only at centres whose flag has an original value
 * recorded. Centres now flagged get links added to job scopes, and centres now unflagged lose
 * their links that carry no cost or sell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Database;

namespace Selnoto.Stores
{
    public class CostCentreStore : BaseStore<CostCentre>
    {

        private void UpdateJobScopeCostCentres(IEnumerable<CostCentre> entities)
        {
            // Materialises the sequence once, reusing it if it is already an array, because it is
            // filtered twice below.
            var _entities = entities as CostCentre[] ?? entities.ToArray();

            var jobCostCentres = _entities.Where(x => x.HasOriginalValue(x => x.IsJobCostCentre)).Where(x => x.IsJobCostCentre).ToArray();
            if(jobCostCentres.Any())
            {
                // Selects scopes with no link to any of these centres and pairs each one with
                // every flagged centre, copying the scope's job ID. For example, 3 such scopes and
                // 2 centres give 6 new links.
                var jobScopeCCs = Provider
                    .Query<JobScope>(Filter<JobScope>.Where(x => x.ID).NotInQuery(Filter<JobScopeCostCentre>.Where(x => x.CostCentre.ID).InList(jobCostCentres.Select(x => x.ID).ToArray()), x => x.Scope.ID), Columns.None<JobScope>().Add(x => x.ID).Add(x=>x.Job.ID))
                    .Rows
                    .SelectMany(r => jobCostCentres.Select(e =>
                    {
                        var jobScopeCC = new JobScopeCostCentre();
                        jobScopeCC.Job.ID = r.Get<JobScope, Guid>(x => x.Job.ID);
                        jobScopeCC.Scope.ID = r.Get<JobScope, Guid>(x => x.ID);
                        jobScopeCC.CostCentre.ID = e.ID;
                        return jobScopeCC;
                    }))
                    .ToArray();

                Provider.Save(jobScopeCCs);
            }
            
            var nonJobCostCentres = _entities.Where(x => x.HasOriginalValue(x => x.IsJobCostCentre)).Where(x => !x.IsJobCostCentre).ToArray();
            if (nonJobCostCentres.Any())
            {
                // Links with a non-zero Cost or Sell are kept, so only empty links are removed.
                var toDelete = Provider.Query<JobScopeCostCentre>(
                        Filter<JobScopeCostCentre>
                            .Where(x => x.CostCentre.ID)
                            .InList(nonJobCostCentres.Select(x => x.ID).ToArray())
                            .And(x => x.Cost).IsEqualTo(0)
                            .And(x => x.Sell).IsEqualTo(0), Columns.None<JobScopeCostCentre>().Add(x => x.ID))
                    .ToArray<JobScopeCostCentre>();
                
                Provider.Delete(toDelete, UserID);
            }
        }

        protected override void AfterSave(IEnumerable<CostCentre> entities)
        {
            base.AfterSave(entities);
            UpdateJobScopeCostCentres(entities);
        }
    }
}
