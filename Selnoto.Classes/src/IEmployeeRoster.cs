/*
 * Declares an employee-or-subcontractor type and a roster contract identified by ID, code and
 * description.
 */
using System;
using ObmeLor.Core;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selnoto.Classes
{
    public enum EmployeeType
    {
        Employee, Subcontractor
    }

    public interface IEmployeeRoster
    {
        Guid ID { get; set; }

        String Code { get; set; }

        String Description { get; set; }
    }
}
