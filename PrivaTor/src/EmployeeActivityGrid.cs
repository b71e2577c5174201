/*
 * Shows employee activities crossed against a single employee, matching each activity's
 * Employee.ID to the employee's ID through the two key mappings.
 */
using System;

using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;

using ObmeLor.DynamicGrid;

using Selnoto.Classes;
using System.Linq.Expressions;
using System.Windows;

namespace PrivaTor
{
    public class EmployeeActivityGrid : DynamicCrossJoinGrid<EmployeeActivity, Employee>
    {
        public override Expression<Func<EmployeeActivity, Guid>> LeftMapping => x => x.Employee.ID;
        public override Expression<Func<Employee, Guid>> LeftProperty => x => x.ID;
    }

}
