/*
 * Job stage grid whose validation adds one check to the base checks: it refuses the items when any
 * stage has no job chosen.
 */
using Selnoto.Classes;
using ObmeLor.DynamicGrid;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivaTor
{
    public class JobStagesGrid : DynamicDataGrid<JobStage>
    {
        protected override void DoValidate(JobStage[] items, List<string> errors)
        {
            base.DoValidate(items, errors);
            // Only one message is added, however many stages lack a job.
            if (items.Any(x => x.Job.ID == Guid.Empty))
            {
                errors.Add("Please select a job before continuing!");
            }
        }
    }
}
