/*
 * Defines the OvertimeRule lookup: it requests just ID, Code and Description, the same fields
 * OvertimeRuleLink carries, defines no filter, and sorts the results by Code ascending.
 */
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// A Server-side Lookup for <see cref="OvertimeRule"/>s
/// </summary>
public class OvertimeRuleLookups : EntityLookup<OvertimeRule>
{
    /// <inheritdoc />
    public override Columns<OvertimeRule> DefineColumns()
    {
        return Columns.None<OvertimeRule>().Add(
            x => x.ID,
            x => x.Code,
            x => x.Description
        );
    }

    /// <inheritdoc />
    public override Filter<OvertimeRule>? DefineFilter() => null;

    /// <inheritdoc />
    public override SortOrder<OvertimeRule> DefineSortOrder() => new (x => x.Code, SortDirection.Forwards);
}
