/*
 * Links digital forms to jobs and supplies the lookups used to pick forms. JobFormDefinition rows
 * record which DigitalForm belongs to which Job, in sequence. DigitalFormJobLookup offers forms
 * for a job, and DigitalFormJobFormLookup narrows a job form's choices to the forms defined for
 * its parent job.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Digital Forms")]
    [EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
    public class JobFormDefinition : Entity, IRemotable, IPersistent, ISequenceable, IManyToMany<Job, DigitalForm>,
        ILicense<ProjectManagementLicense>
    {
        private JobLink _Job;

        [NullEditor]
        public JobLink Job
        {
            get => GetValue(ref _Job);
            set => SetValue(ref _Job, value);
        }
        
        private QAFormLink _QAForm;
        
        /// <summary>
        /// QAForm keeps its own backing field and stays readable and writable, but it is marked as
        /// superseded by Form.
        /// </summary>
        [NullEditor]
        [Obsolete("Being Replaced by Form")]
        [ObsoleteProperty(nameof(Form))]
        public QAFormLink QAForm
        {
            get => GetValue(ref _QAForm);
            set => SetValue(ref _QAForm, value);
        }

        private DigitalFormLink _Form;
        public DigitalFormLink Form
        {
            get => GetValue(ref _Form);
            set => SetValue(ref _Form, value);
        }

        private long _Sequence;
        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref _Sequence);
            set => SetValue(ref _Sequence, value);
        }
    }

    
    public class JobFormLookups : DigitalFormInstanceLookups<Job, JobLink, JobForm>
    {
    }
    
    public class DigitalFormJobLookup : LookupDefinitionGenerator<DigitalForm, Job>
    {
        /// <summary>
        /// The selected jobs are ignored: every active form whose AppliesTo equals "Job" is
        /// offered, so no job columns are requested.
        /// </summary>
        public override Filter<DigitalForm> DefineFilter(Job[] items)
        {
            return Filter<DigitalForm>
                .Where(x => x.Active).IsEqualTo(true)
                .And(x => x.AppliesTo).IsEqualTo("Job");
        }

        public override Columns<Job> DefineFilterColumns()
        {
            return Columns.None<Job>();
        }
    }
    
    public class DigitalFormJobFormLookup : LookupDefinitionGenerator<DigitalForm, JobForm>
    {
        public override Filter<DigitalForm> DefineFilter(JobForm[] items)
        {
            // With no form or several forms selected, the filter compares ID to CoreUtils.FullGuid
            // instead of building the job query.
            if (items is not { Length: 1 })
            {
                return Filter<DigitalForm>.Where(x => x.ID).IsEqualTo(CoreUtils.FullGuid);
            }
            // Keeps forms whose ID appears as Form.ID in JobFormDefinition rows for the first
            // form's parent job. For example, if job J has definitions for forms A and B, only A
            // and B are offered.
            return Filter<DigitalForm>
                .Where(x => x.ID).InQuery(
                    Filter<JobFormDefinition>
                        .Where(x => x.Job.ID).IsEqualTo(items.First().Parent.ID),
                    x => x.Form.ID
                );
        }

        public override Columns<JobForm> DefineFilterColumns()
        {
            return Columns.None<JobForm>()
                .Add(x => x.Parent.ID);
        }
    }
}
