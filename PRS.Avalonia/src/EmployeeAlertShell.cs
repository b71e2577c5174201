/*
 * Read-only view of one employee's alert counts for notifications, qualifications and digital
 * forms, each an integer column, with the employee's ID taken through the Employee link.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

#nullable enable

namespace PRS.Avalonia;

public class EmployeeAlertShell : Shell<EmployeeAlertModel, EmployeeAlert>
{
    public Guid EmployeeId => Get<Guid>();
    public int Notifications => Get<int>();
    public int Qualifications => Get<int>();
    public int DigitalForms => Get<int>();

    protected override void ConfigureColumns(ShellColumns<EmployeeAlertModel, EmployeeAlert> columns)
    {
        columns
            .Map("EmployeeId", x => x.Employee.ID)
            .Map("Notifications", x => x.Notifications)
            .Map("Qualifications", x => x.Qualifications)
            .Map("DigitalForms", x => x.DigitalForms);
    }
}
