/*
 * Repository of employee rows that can take an optional file name.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class EmployeeModel : CoreRepository<EmployeeModel, EmployeeShell, Employee>
{
    public EmployeeModel(IModelHost host, Func<Filter<Employee>?> filter, Func<string?>? filename = null)
        : base(host, filter, filename)
    {
    }

    /// <summary>
    /// Points the base at each employee's thumbnail ID as the image column.
    /// </summary>
    protected override Expression<Func<Employee, Guid>>? ImageColumn => x => x.Thumbnail.ID;
}
