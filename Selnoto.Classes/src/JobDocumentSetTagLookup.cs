/*
 * Base lookup for job document set tags. It builds ID and description rows for the tags of one tag
 * type, which each subclass supplies, and limits them to tags of the current job or tags with no
 * job.
 */
namespace Selnoto.Classes;

using System;
using System.Linq;

using ObmeLor.Clients;
using ObmeLor.Core;

public abstract class JobDocumentSetTagLookup : LookupGenerator<JobDocumentSet>
{
    protected abstract JobDocumentSetTagType Type { get; }
    
    private Guid _jobid;
    
    public JobDocumentSetTagLookup(JobDocumentSet[] items) : base(items)
    {
        AddColumn("Description", typeof(string));
        // Takes the job from the first document set only; with null or empty items it falls back
        // to CoreUtils.FullGuid instead of a real job ID.
        _jobid = items?.FirstOrDefault()?.Job.ID ?? CoreUtils.FullGuid;
        
    }

    protected override void DoGenerateLookups()
    {
        // Clears first so that running generation again does not add the same rows twice.
        Clear();
        // Matches Type equal to this lookup's Type, and Job.ID equal to either the captured job or
        // Guid.Empty, so tags with no job appear for every job.
        var filter = FilterBuilder
            .IsEqualTo(Filter<JobDocumentSetTag>.Where(x => x.Type), Type)
            .And(
                FilterBuilder.IsEqualTo(
                    FilterBuilder
                        .IsEqualTo(Filter<JobDocumentSetTag>.Where(x => x.Job.ID), _jobid)
                        .Or(x => x.Job.ID),
                    Guid.Empty)
            );

        foreach (var row in new Client<JobDocumentSetTag>().Query(
            filter,
            Columns.None<JobDocumentSetTag>()
                .Add(x => x.ID, x => x.Description)
        , new SortOrder<JobDocumentSetTag>(x => x.Description)).Rows
        ) 
        {
            // The ID is the key and the Description is the display text; the single extra value
            // fills the Description column added in the constructor.
            AddValue(row.Get<JobDocumentSetTag, Guid>(col => col.ID), row.Get<JobDocumentSetTag, string>(col => col.Description), new object[] {
                row.Get<JobDocumentSetTag, string>(col => col.Description)!
            });
        }
    }
}
