/*
 * Binds employee-linked form instances to the digital form instance base types.
 */
using System;
using System.Linq;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

#nullable enable

namespace PRS.Avalonia;

public class EmployeeFormModel : DigitalFormInstanceModel<EmployeeFormModel, EmployeeFormShell, EmployeeForm>
{
    public EmployeeFormModel(IModelHost host, Func<Filter<EmployeeForm>?> filter, Func<string?>? filename = null) : base(host, filter, filename)
    {
    }

    /// <summary>
    /// Keeps only the items that implement IDigitalFormInstanceShell.
    /// </summary>
    public IDigitalFormInstanceShell[] Forms => Items.OfType<IDigitalFormInstanceShell>().ToArray();

    /// <summary>
    /// Counts rows with an empty Completed value; three items of which one has an empty Completed
    /// give 1.
    /// </summary>
    public int NeedsAttention => Items.Count(x => x.Completed.IsEmpty());
}

public class EmployeeFormShell : DigitalFormInstanceShell<EmployeeFormModel, Employee, EmployeeLink, EmployeeForm>
{
}
