/*
 * Lookup for choosing a DataEntryTag. It returns ID and Name columns, defines no filter, and sorts
 * by Name ascending, so the choices appear alphabetically by name.
 */
namespace Selnoto.Classes
{
    using System.Linq.Expressions;
    using ObmeLor.Core;
    
    public class DataEntryTagLookups: EntityLookup<DataEntryTag>
    {
        public override Columns<DataEntryTag> DefineColumns()
        {
            return Columns.None<DataEntryTag>()
                .Add(x => x.ID)
                .Add(x => x.Name);
        }

        public override Filter<DataEntryTag> DefineFilter()
        {
            return null;
        }

        public override SortOrder<DataEntryTag> DefineSortOrder()
        {
            return new SortOrder<DataEntryTag>(x => x.Name, SortDirection.Ascending);
        }
    }
}
