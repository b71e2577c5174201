/*
 * Repository and shell for setouts. The shell maps the setout's number and description plus the
 * ID, number and name of its linked job, all read-only, and the model offers a filter by job.
 */
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;

using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class SetoutModel : CoreRepository<SetoutModel, SetoutShell, Setout>
    {
        public SetoutModel(IModelHost host, Func<Filter<Setout>> filter, Func<String>? filename = null) : base(host, filter, filename)
        {
        }

        /// <summary>
        /// Compares Setout.Job.ID with jobID; wrap the call as () =&gt; SetoutModel.JobFilter(id)
        /// to pass it as the constructor's filter factory.
        /// </summary>
        public static Filter<Setout> JobFilter(Guid? jobID) => Filter<Setout>.Where(x => x.Job.ID).IsEqualTo(jobID);
    }
    public class SetoutShell : ObmeLor.Avalonia.Shell<SetoutModel, Setout>
    {
        public Guid JobID => Get<Guid>("JobID");

        public String Number => Get<String>("Number");

        public String Description => Get<String>("Description");
        public String JobNumber => Get<String>("JobNumber");
        public String JobName => Get<String>("JobName");

        protected override void ConfigureColumns(ShellColumns<SetoutModel, Setout> columns)
        {
            columns.Map("JobID", x => x.Job.ID).
                Map("Number", x => x.Number).
                Map("Description", x => x.Description).
                Map("JobNumber", x => x.Job.JobNumber).
                Map("JobName", x => x.Job.Name);
        }

        public override string[] TextSearchValues()
        {
            // Job ID is mapped but left out, so search matches only the setout number,
            // description, job number or job name.
            return [Number, Description, JobNumber, JobName];
        }
    }
}
