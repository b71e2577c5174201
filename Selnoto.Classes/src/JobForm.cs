/*
 * Defines a job's form instance, numbered with the JF prefix. Its Parent is the owning job, and
 * its JobScope is picked from that job's approved scopes.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
    public class JobForm : MovableEntityForm<Job, JobLink, JobForm>, ILicense<ProjectManagementLicense>
    {
        public override string AutoIncrementPrefix() => "JF";

        private class JobScopeLookup : LookupDefinitionGenerator<JobScope, JobForm>
        {
            public override Filter<JobScope> DefineFilter(JobForm[] items)
            {
                // Only a single selected form produces a scope filter. For example, one form under
                // job J offers J's scopes whose status is approved, while zero or several forms
                // yield Filter.None.
                if (items is { Length: 1 } && items[0] is {} jobForm)
                {
                    return Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(jobForm.Parent.ID)
                        .And(x => x.Status.Approved).IsEqualTo(true);
                }
                
                return Filter.None<JobScope>();
            }

            public override Columns<JobForm> DefineFilterColumns()
            {
                // Parent.ID is the only JobForm column listed, and it is the value DefineFilter
                // reads.
                return Columns.None<JobForm>()
                    .Add(x => x.Parent.ID);
            }

        }


        private JobLink _Parent;

        [EntityRelationship(DeleteAction.SetNull)] 
        [EditorSequence(998)]
        public override JobLink Parent
        {
            get => GetValue(ref _Parent);
        }

        private JobScopeLink _JobScope;

        [LookupDefinition(typeof(JobScopeLookup))]
        [EditorSequence(999)]
        public JobScopeLink JobScope
        {
            get => GetValue(ref _JobScope);
            set => SetValue(ref _JobScope, value);
        }
    }
}
