/*
 * Defines how DigitalForm records appear in lookups: only active forms, ordered by group
 * description and then by description, with group, description and applies-to columns added to the
 * base set. The displayed text leaves out ID and AppliesTo as well as any exclusions the caller
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Core;


public class DigitalFormLookups : EntityLookup<DigitalForm>
{
    public override Columns<DigitalForm> DefineColumns()
    {
        return base.DefineColumns()
            .Add(x => x.Group.Description)
            .Add(x => x.Description)
            .Add(x => x.AppliesTo);
    }

    public override String FormatLookup(Dictionary<string, Object?> values, IEnumerable<string> exclude)
        => LookupFactory.DefaultFormatLookup(values, exclude.Concat(new[] { nameof(DigitalForm.ID), nameof(DigitalForm.AppliesTo) }));

    public override Filter<DigitalForm> DefineFilter()
        => Filter<DigitalForm>.Where(x => x.Active).IsEqualTo(true);

    public override SortOrder<DigitalForm>? DefineSortOrder()
        => new SortOrder<DigitalForm>(x => x.Group.Description, SortDirection.Ascending)
            .ThenBy(x => x.Description, SortDirection.Ascending);

}
