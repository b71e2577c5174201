/*
 * Defines how stage types are listed for selection: all records, with ID, Code, Description and
 * Color columns, ordered by Code, and each one displayed by its description.
 */
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobStageTypeLookups : EntityLookup<JobStageType>
    {
        public override Filter<JobStageType> DefineFilter()
        {
            return new Filter<JobStageType>().All();
        }

        public override Columns<JobStageType> DefineColumns()
        {
            return Columns.None<JobStageType>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description)
                .Add(x=>x.Color);
        }

        public override SortOrder<JobStageType> DefineSortOrder()
        {
            return new SortOrder<JobStageType>(x => x.Code);
        }

        public override string FormatLookup(Dictionary<string, object> values, IEnumerable<string> exclude)
        {
            // Shows only the description. A missing Description key or a null value both give an
            // empty string rather than null, and the exclude list is not consulted.
            return values.TryGetValue("Description", out object value) ? value?.ToString() ?? "" : "";
        }
    }
}
