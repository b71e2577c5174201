/*
 * Lookup for form groups: base columns plus Description, a null filter, and ascending order by
 * Description.
 */
namespace ObmeLor.Core;

public class DigitalFormGroupLookups : EntityLookup<DigitalFormGroup>
{
    public override Columns<DigitalFormGroup> DefineColumns()
    {
        return base.DefineColumns()
            .Add(x => x.Description);
    }
    
    public override Filter<DigitalFormGroup> DefineFilter()
    {
        return null;
    }
    
    public override SortOrder<DigitalFormGroup> DefineSortOrder()
    {
        return new SortOrder<DigitalFormGroup>(x => x.Description, SortDirection.Ascending);
    }
}
