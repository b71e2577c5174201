/*
 * Sets the default JobDocumentSet lookup: no filter, sorted by Code, loading only the ID, Code and
 * Description columns.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

public class JobDocumentSetLookups : EntityLookup<JobDocumentSet>
{
    public override Filter<JobDocumentSet>? DefineFilter() => null;

    public override SortOrder<JobDocumentSet> DefineSortOrder() => new(x => x.Code);

    public override Columns<JobDocumentSet> DefineColumns() => Columns.None<JobDocumentSet>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Description);
}
