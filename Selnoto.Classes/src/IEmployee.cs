/*
 * Declares employee contracts: the core record with ID, code, name, department, group, user, start
 * and finish dates, payroll ID and roster start, plus joins tying an employee to an activity, an
 * alert and a digital form.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IEmployee
    {
        Guid ID { get; set; }

        String Code { get; set; }

        String Name { get; set; }

        String Department { get; set; }

        EmployeeGroupLink Group { get; set; }

        UserLink User { get; set; }

        DateTime StartDate { get; set; }

        DateTime FinishDate { get; set; }

        String PayrollID { get; set; }

        DateTime RosterStart { get; set; }
    }

    public interface IEmployeeActivity
    {
        EmployeeLink Employee { get; set; }

        ActivityLink Activity { get; set; }
    }

    /// <summary>
    /// Unlike the other employee joins, this one extends IEntity.
    /// </summary>
    public interface IEmployeeAlert : IEntity
    {
        EmployeeLink Employee { get; set; }
    }

    public interface IEmployeeDigitalForm
    {
        EmployeeLink Employee { get; set; }

        DigitalFormLink Form { get; set; }
    }
}
