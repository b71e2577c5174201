/*
 * Attaches a product style to a job, with a free-text note and an optional job document set. The
 * Job relationship cascades on delete, while Style and JobDocumentSet restrict deletion. The
 * nested lookup limits document set choices to sets that belong to the jobs of the styles being
 * edited.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
    public class JobStyle : Entity, IRemotable, IPersistent, ILicense<ProjectManagementLicense>
    {
        private JobLink _job;

        [EntityRelationship(DeleteAction.Cascade)]
        [Editable(Editable.ReadOnly)]
        public JobLink Job
        {
            get { return GetValue(ref _job); }
            set { if (Equals(_job, value)) return;
                SetValue(ref _job, value); }
        }

        private ProductStyleLink _style;
        [EntityRelationship(DeleteAction.Restrict)]
        [EditorSequence(2)]
        public ProductStyleLink Style
        {
            get { return GetValue(ref _style); }
            set { if (Equals(_style, value)) return;
                SetValue(ref _style, value); }
        }

        private string _note;

        [EditorSequence(3)]
        [MemoEditor]
        public string Note 
        { 
            get { return GetValue(ref _note); } 
            set { if (string.Equals(_note, value, StringComparison.Ordinal)) return;
                SetValue(ref _note, value); } 
        }

        private JobDocumentSetLink _jobDocumentSet;
        
        private class JobDocumentSetLookup : LookupDefinitionGenerator<JobDocumentSet, JobStyle>
        {
            public override Filter<JobDocumentSet> DefineFilter(JobStyle[] items)
            {
                // Several styles of the same job collapse to one ID. For example, styles for jobs
                // A, A and B give the list [A, B].
                var jobIDs = items.Select(x => x.Job.ID).Distinct().ToArray();
                // When no styles are passed, there are no job IDs. The filter then matches nothing
                // instead of being built from an empty list.
                if(!jobIDs.Any())
                    return new Filter<JobDocumentSet>().None();
                return Filter<JobDocumentSet>.Where(x => x.Job.ID).InList(jobIDs);
            }
            
            public override Columns<JobStyle> DefineFilterColumns()
            {
                // These are the style columns the lookup needs. DefineFilter reads Job.ID from
                // them, and the job number and name come along with it.
                return Columns.None<JobStyle>()
                            .Add(x => x.ID)
                            .Add(x => x.Job.ID)
                            .Add(x => x.Job.JobNumber)
                            .Add(x => x.Job.Name);
            }
        }
        [LookupDefinition(typeof(JobDocumentSetLookup))]
        [EntityRelationship(DeleteAction.Restrict)]
        public JobDocumentSetLink JobDocumentSet 
        { 
            get { return GetValue(ref _jobDocumentSet); } 
            set { if (Equals(_jobDocumentSet, value)) return; SetValue(ref _jobDocumentSet, value); }
        }


        public JobStyle()
        {
            // The note starts as an empty string rather than null.
            _note = "";
        }
     }
}
