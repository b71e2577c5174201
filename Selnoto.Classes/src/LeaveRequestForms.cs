/*
 * Digital form instances attached to leave requests, their lookups, and a lookup that limits which
 * DigitalForms can be picked for given requests.
 */
using ObmeLor.Core;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    [Caption("Digital Forms")]
    [EntitySecurity(CanView = typeof(CanView<LeaveRequest>), CanEdit = typeof(CanEdit<LeaveRequest>), CanDelete = typeof(CanEdit<LeaveRequest>))]
    public class LeaveRequestForm : FixedEntityForm<LeaveRequest, LeaveRequestLink, LeaveRequestForm>, ILicense<LeaveManagementLicense>
    {
        /// <summary>
        /// Form numbers are generated with the prefix "LF".
        /// </summary>
        public override string AutoIncrementPrefix()
        {
            return "LF";
        }
    }

    public class LeaveRequestFormLookups : DigitalFormInstanceLookups<LeaveRequest, LeaveRequestLink, LeaveRequestForm>
    {
    }

    public class DigitalFormLeaveRequestLookup : LookupDefinitionGenerator<DigitalForm, LeaveRequest>
    {
        /// <summary>
        /// Starts from the factory filter, or from all forms if that returns null. For each request
        /// it adds an AND condition that the form is assigned to that request's employee through
        /// EmployeeDigitalForm, so with several requests a form must be assigned to every employee.
        /// </summary>
        public override Filter<DigitalForm> DefineFilter(LeaveRequest[] items)
        {
            var filter = LookupFactory.DefineLookupFilter<LeaveRequestForm, DigitalForm, DigitalFormLink>(x => x.Form, []) ?? new Filter<DigitalForm>().All();

            foreach (var leave in items)
            {
                filter.And(x => x.ID).InQuery<DigitalForm, Guid, EmployeeDigitalForm>(
                    Filter<EmployeeDigitalForm>.Where(x => x.Employee.ID).IsEqualTo(leave.Employee.ID), x => x.Form.ID
                );
            }

            return filter;
        }

        /// <summary>
        /// Only Employee.ID has to be loaded for DefineFilter.
        /// </summary>
        public override Columns<LeaveRequest> DefineFilterColumns()
        {
            return Columns.None<LeaveRequest>()
                .Add(x => x.Employee.ID)
                ;
        }
    }
}
