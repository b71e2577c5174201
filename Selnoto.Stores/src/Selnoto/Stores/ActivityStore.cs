using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Core;

using Selnoto.Classes;

namespace Selnoto.Stores;

public class ActivityStore : BaseStore<Activity>
{
    /// <summary>
    /// Runs after activities are saved, so only records whose IsJobActity value changed in this
    /// save are acted on; unchanged activities are ignored.
    /// </summary>
    private void UpdateJobScopeActivities(IEnumerable<Activity> entities)
    {
        // Materialise once because the input is enumerated several times below.
        var _activities = entities as Activity[] ?? entities.ToArray();
        
        // For activities where the IsJobActivity field has been updated, compile JobScopeActivity
        // records for the jobs, scopes and activities concerned.
        
        var activities = _activities
            .Where(x => x.HasOriginalValue(x => x.IsJobActity))
            .Where(x => x.IsJobActity)
            .ToArray();
        
        if (activities.Any())
        {
            // Finds job scopes with no link yet for the listed activities, then builds one link
            // per scope for each activity now flagged.
            var jobscopeactivity =
                Provider.Query<JobScope>(FilterBuilder.NotInQuery<JobScope, Guid, JobScopeActivity>(
                            Filter<JobScope>.Where(x => x.ID), 
                            Filter<JobScopeActivity>.Where(x => x.Activity.ID)
                                .InList(activities.Select(x => x.ID).ToArray()),
                            x => x.Scope.ID)
                        , Columns.None<JobScope>().Add(x => x.ID)
                                .Add(x => x.Job.ID))
                    .Rows.SelectMany(
                        r => activities.Select(
                            e => new JobScopeActivity
                            {
                                Job = { ID = r.Get<JobScope,Guid>(x => x.Job.ID, true) },
                                Scope = { ID =  r.Get<JobScope,Guid>(x => x.ID, true) },
                                Activity = { ID = e.ID }
                            }))
                    .ToArray();
            // Saves the new links in one batch; an empty result still reaches this call.
            Provider.Save(jobscopeactivity);
        }
        
        // For activities that are no longer job activities, remove the JobScopeActivity
        // records that have no hours recorded against them.
        
        var activities2 = _activities
            .Where(x => x.HasOriginalValue(x => x.IsJobActity))
            .Where(x => !x.IsJobActity)
            .ToArray();
        
        if (activities2.Any())
        {
            // Only links with zero recorded hours are removed, so links carrying time survive the
            // activity being unmarked.
            var jobscopeactivity =
                Provider.Query<JobScopeActivity>(
                        Filter<JobScopeActivity>.Where(x => x.Activity.ID).InList(activities2.Select(x => x.ID).ToArray())
                            .And(x => x.Hours).IsEqualTo(TimeSpan.Zero),
                        Columns.None<JobScopeActivity>().Add(x => x.ID)).ToArray<JobScopeActivity>();
            
            // Deletion is attributed to the current user.
            Provider.Delete(jobscopeactivity, UserID);
        }
    }

    protected override void AfterSave(IEnumerable<Activity> entities)
    {
        base.AfterSave(entities);
        // Links are updated only after the base save work has run.
        UpdateJobScopeActivities(entities);
    }
}
