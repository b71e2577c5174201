/*
 * Configures how QuoteTakeOffUnit records are picked in a lookup. This lookup supplies no filter
 * and uses the base columns plus the description, dimension flags, formula and format. Records are
 * ordered by Sequence and displayed by their Description alone.
 */
using System.Collections.Generic;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class QuoteTakeOffUnitLookup : EntityLookup<QuoteTakeOffUnit>
    {
        public override Filter<QuoteTakeOffUnit> DefineFilter()
        {
            return null;
        }

        public override Columns<QuoteTakeOffUnit> DefineColumns()
        {
            return base.DefineColumns()
                .Add(x => x.Description)
                .Add(x => x.HasLength)
                .Add(x => x.HasWidth)
                .Add(x => x.HasHeight)
                .Add(x => x.HasWeight)
                .Add(x => x.Formula)
                .Add(x => x.Format);
        }

        public override SortOrder<QuoteTakeOffUnit> DefineSortOrder()
        {
            return new SortOrder<QuoteTakeOffUnit>(x => x.Sequence);
        }

        public override string FormatLookup(Dictionary<string, object> values, IEnumerable<string> exclude)
        {
            // Only the Description entry is read and exclude is not used. A missing key throws
            // KeyNotFoundException, and a null value formats as an empty string.
            return string.Format("{0}", values["Description"]);
        }
    }
}
