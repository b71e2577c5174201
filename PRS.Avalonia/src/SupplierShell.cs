/*
 * Defines the repository and row for suppliers, where Name can be set and Code is read-only.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Interactivity;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// Passes null as the third CoreRepository argument, where the other models here pass a filename or
/// cache factory.
/// </summary>
public class SupplierModel(
    IModelHost host, 
    Func<Filter<Supplier>> filter
) : CoreRepository<SupplierModel, SupplierShell, Supplier>(host, filter, null);

public class SupplierShell : Shell<SupplierModel, Supplier>
{
    public string Code => Get<string>(nameof(Code));

    public string Name
    {
        get => Get<string>(nameof(Name));
        set => Set(value, true, nameof(Name));
    }

    protected override void ConfigureColumns(ShellColumns<SupplierModel, Supplier> columns)
    {
        columns
            .Map(nameof(Code), x => x.Code)
            .Map(nameof(Name), x => x.Name);
    }
}
