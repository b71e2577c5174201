/*
 * Repository of job employee rows, loaded through the caller's filter and given no file name.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Core;
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class JobEmployeeModel : CoreRepository<JobEmployeeModel, JobEmployeeShell, JobEmployee>
{
    public JobEmployeeModel(IModelHost host, Func<Filter<JobEmployee>> filter) : base(host, filter, null)
    {
    }

    /// <summary>
    /// Names the employee's thumbnail ID as the image column for this repository.
    /// </summary>
    protected override Expression<Func<JobEmployee, Guid>> ImageColumn => x => x.Employee.Thumbnail.ID;
}
