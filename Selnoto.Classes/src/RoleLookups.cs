/*
 * Lists roles for lookup, with ID, code and name as columns, sorted by code.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class RoleLookups : EntityLookup<Role>
    {
        public override Columns<Role> DefineColumns()
        {
            return Columns.None<Role>()
                .Add(
                     x => x.ID,
                    x=>x.Code,
                    x => x.Name
                );
        }

        /// <summary>
        /// No filter object is built here, unlike RequisitionLookups, which restricts rows by
        /// Archived.
        /// </summary>
        public override Filter<Role> DefineFilter()
        {
            return null;
        }

        public override SortOrder<Role> DefineSortOrder()
        {
            return new SortOrder<Role>(x => x.Code);
        }
    }
}
