/*
 * Cross-join grid of digital forms for one employee, matching EmployeeDigitalForm.Employee.ID to
 * the Employee ID.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;

namespace PrivaTor
{
    public class EmployeeRoleFormGrid : DynamicCrossJoinGrid<EmployeeDigitalForm, Employee>
    {
        public override Expression<Func<EmployeeDigitalForm, Guid>> LeftMapping => x => x.Employee.ID;

        public override Expression<Func<Employee, Guid>> LeftProperty => x =>x.ID;
    }
}
