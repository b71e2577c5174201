/*
 * Configures how EmployeeGroup records are listed for picking: ID, code and description columns,
 * no filter, and ascending order by sequence.
 */
using ObmeLor.Core;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    public class EmployeeGroupLookups : EntityLookup<EmployeeGroup> {

        public override Columns<EmployeeGroup> DefineColumns()
        {
            return Columns.None<EmployeeGroup>().Add(x => x.ID, x => x.Code, x => x.Description);
        }

        public override Filter<EmployeeGroup> DefineFilter()
        {
            return null;
        }

        public override SortOrder<EmployeeGroup> DefineSortOrder()
        {
            // Sequence, not code, fixes the order, so renumbering Sequence reorders the list.
            return new SortOrder<EmployeeGroup>(p => p.Sequence, SortDirection.Ascending);
        }
    }
}
