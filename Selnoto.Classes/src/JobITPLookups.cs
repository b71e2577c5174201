/*
 * Defines how JobITP records are looked up, by loading their ID, Code and Description columns,
 * filtering on a fixed ID value and ordering the results by Code.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class JobITPLookups : EntityLookup<JobITP>
{
    public override Columns<JobITP> DefineColumns()
    {
        return Columns.None<JobITP>()
            .Add(x => x.ID, x => x.Code, x => x.Description);
    }

    public override Filter<JobITP> DefineFilter()
    {
        return Filter<JobITP>.Where(x => x.ID).IsEqualTo(Guid.Empty);
    }

    public override SortOrder<JobITP> DefineSortOrder()
    {
        return new SortOrder<JobITP>(x => x.Code);
    }
}
