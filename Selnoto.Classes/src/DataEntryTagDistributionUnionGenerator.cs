/*
 * Merges DataEntryTagEmployee and DataEntryTagRoleEmployee rows into one
 * IDataEntryTagDistributionEmployee source, removes duplicate rows, and identifies each row by its
 * employee and tag IDs.
 */
using ObmeLor.Core;


namespace Selnoto.Classes
{
    public class DataEntryTagDistributionUnionGenerator : AutoEntityUnionGenerator<IDataEntryTagDistributionEmployee>
    {
        protected override void Configure()
        {
            AddTable<DataEntryTagEmployee>();
            AddTable<DataEntryTagRoleEmployee>();
        }

        public override bool Distinct => true;
        public override Column<IDataEntryTagDistributionEmployee>[] IDColumns { get; } = new[]
        {
            new Column<IDataEntryTagDistributionEmployee>(x => x.Employee.ID),
            new Column<IDataEntryTagDistributionEmployee>(x => x.Tag.ID)
        };
    }
}
