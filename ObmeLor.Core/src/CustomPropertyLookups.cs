/*
 * Defines the lookup list for custom properties. It shows Class and Name after the base columns
 * and orders rows by class, then by Sequence within each class.
 */
using System.Linq;

namespace ObmeLor.Core;

public class CustomPropertyLookups : EntityLookup<CustomProperty>
{
    public override Columns<CustomProperty> DefineColumns()
    {
        return base.DefineColumns()
            .Add(x => x.Class)
            .Add(x => x.Name);
    }

    public override Filter<CustomProperty> DefineFilter()
    {
        return null;
    }

    public override SortOrder<CustomProperty> DefineSortOrder()
    {
        return new SortOrder<CustomProperty>(x => x.Class)
            .ThenBy(x => x.Sequence);
    }
}
