/*
 * Ties digital form instances to assignments and decides which digital forms can be picked for
 * them. One lookup narrows a shared lookup filter to forms assigned to each assignment's employee.
 * The other offers only active forms that apply to assignments.
 */
using System.Linq;

using ObmeLor.Core;
using Item = Selnoto.Classes.Assignment;

namespace Selnoto.Classes
{
    [Caption("Digital Forms")]
    [UserTracking("Digital Forms")]
    [EntitySecurity(CanView = typeof(CanView<Assignment>), CanEdit = typeof(CanEdit<Assignment>), CanDelete = typeof(CanEdit<Assignment>))]
    public class AssignmentForm : MovableEntityForm<Item, AssignmentLink, AssignmentForm>
    {
        public override string AutoIncrementPrefix() => "AF";
    }

    public class DigitalFormAssignmentLookup : LookupDefinitionGenerator<DigitalForm, Assignment>
    {
        public override Filter<DigitalForm> DefineFilter(Assignment[] items)
        {
            // A null factory result becomes an all-forms filter, so there is a filter to narrow.
            var result = LookupFactory.DefineLookupFilter<AssignmentForm, DigitalForm, DigitalFormLink>(x => x.Form, []) ?? new Filter<DigitalForm>().All();
            foreach (var item in items)
            {
                // Each assignment adds a condition: the form ID must appear on an
                // EmployeeDigitalForm row for that assignment's employee.
                result.And(x => x.ID).InQuery(Filter<EmployeeDigitalForm>.Where(x => x.Employee.ID).IsEqualTo(item.Employee.ID), x => x.Form.ID);
            }

            return result;
        }

        public override Columns<Assignment> DefineFilterColumns()
        {
            // Employee.ID is the only assignment value DefineFilter reads.
            return Columns.None<Assignment>().Add(x => x.Employee.ID);
        }
    }
    
    public class DigitalFormAssignmentFormLookup : LookupDefinitionGenerator<DigitalForm, AssignmentForm>
    {
        public override Filter<DigitalForm> DefineFilter(AssignmentForm[] items)
        {
            // The given forms are not consulted, so every caller gets the same active,
            // assignment-only list.
            return Filter<DigitalForm>.Where(x => x.Active).IsEqualTo(true)
                .And(x => x.AppliesTo).IsEqualTo("Assignment");
        }

        public override Columns<AssignmentForm> DefineFilterColumns()
        {
            return Columns.None<AssignmentForm>();
        }
    }
    
    public class AssignmentFormLookups : DigitalFormInstanceLookups<Item, AssignmentLink, AssignmentForm>
    {
        
    }

        
}
