/*
 * Builds an attendance data model over employees, with each employee's time sheets for today
 * attached as a child table.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using System;
using System.Linq;

namespace Selnoto.Classes
{
    public class AttendanceDataModel : BaseDataModel<Employee>
    {
        public AttendanceDataModel(Filter<Employee> filter) : base(filter)
        {
            // Time sheets join to employees on Employee.ID. DateTime.Today is read once, at
            // construction, so a model kept past midnight still filters on the earlier date.
            AddChildTable<Employee, TimeSheet>(x => x.ID, x => x.Employee.ID, Filter<TimeSheet>.Where(x => x.Date).IsEqualTo(DateTime.Today));
        }

        public override string Name => "Attendance";
    }
}
