/*
 * Data model over Job records, named "Job Details", adding no tables of its own.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobDetailsDataModel : BaseDataModel<Job>
    {

        public JobDetailsDataModel(Filter<Job> filter) : base(filter) { }
        public override string Name => "Job Details";
    }
}
