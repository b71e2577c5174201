/*
 * Repository of employee rows for detail views, built from the host and filter with a null file
 * name.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class EmployeeDetailModel : CoreRepository<EmployeeDetailModel, EmployeeDetailShell, Employee>
{
    public EmployeeDetailModel(IModelHost host, Func<Filter<Employee>?> filter)
        : base(host, filter, null)
    {
    }
}
