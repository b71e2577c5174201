/*
 * Scopes a JobStage lookup from a job: for exactly one job it offers that job's non-header stages,
 * and otherwise it falls back to a filter on an empty ID.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobStageJobLookup : LookupDefinitionGenerator<JobStage, Job>
    {
        public override Filter<JobStage> DefineFilter(Job[] items)
        {
            if (items.Length == 1)
                return Filter<JobStage>.Where(x => x.Job.ID).IsEqualTo(items.First().ID).And(x => x.IsHeader).IsEqualTo(false);
            else
                return Filter<JobStage>.Where(x => x.ID).IsEqualTo(Guid.Empty);
        }

        public override Columns<Job> DefineFilterColumns() => Columns.None<Job>().Add(x => x.ID);
    }
}
