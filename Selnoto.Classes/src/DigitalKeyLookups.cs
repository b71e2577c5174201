/*
 * Defines how DigitalKey records are looked up: ID, code, name, model and MAC address columns,
 * only active keys, ordered by Code.
 */
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes;

public class DigitalKeyLookups : EntityLookup<DigitalKey>
{
    public override Columns<DigitalKey> DefineColumns()
    {
        return Columns.None<DigitalKey>().Add(x => x.ID, x => x.Code, x => x.Name, x => x.Model, x => x.MacAddress);
    }

    public override Filter<DigitalKey> DefineFilter()
    {
        // Keys whose Active is false are excluded from lookup results.
        return Filter<DigitalKey>.Where(x => x.Active).IsEqualTo(true);
    }

    public override SortOrder<DigitalKey> DefineSortOrder()
    {
        return new SortOrder<DigitalKey>(x => x.Code);
    }
}
