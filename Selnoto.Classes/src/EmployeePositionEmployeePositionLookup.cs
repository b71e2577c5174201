/*
 * Builds the filter used when picking a position while other positions are being edited. Any
 * position already in the given array is left out, matched by ID.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    public class EmployeePositionEmployeePositionLookup : LookupDefinitionGenerator<EmployeePosition, EmployeePosition>
    {
        public override Filter<EmployeePosition> DefineFilter(EmployeePosition[] items)
        {
            return new Filter<EmployeePosition>(p => p.ID).NotInList(items.Select(x => x.ID).ToArray());
        }

        public override Columns<EmployeePosition> DefineFilterColumns()
        {
            // Only the ID column is needed, since the filter tests ID alone.
            return Columns.None<EmployeePosition>().Add<Guid>(x => x.ID);
        }
    }

}
