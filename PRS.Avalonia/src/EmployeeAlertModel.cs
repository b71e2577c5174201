/*
 * Repository of per-employee alert rows; it passes null as the base's file name, so only the host
 * and filter are supplied.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class EmployeeAlertModel : CoreRepository<EmployeeAlertModel, EmployeeAlertShell, EmployeeAlert>
{
    public EmployeeAlertModel(IModelHost host, Func<Filter<EmployeeAlert>?> filter)
        : base(host, filter, null)
    {
    }
}
