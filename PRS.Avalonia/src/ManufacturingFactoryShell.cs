/*
 * Shows a factory through a single read-only Name property, mapped in ConfigureColumns to the
 * factory's Name column.
 */
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class ManufacturingFactoryShell : Shell<ManufacturingFactoryModel, ManufacturingFactory>
{
    public string Name => Get<string>();

    protected override void ConfigureColumns(ShellColumns<ManufacturingFactoryModel, ManufacturingFactory> columns)
    {
        columns
            .Map(nameof(Name), x => x.Name);
    }
}
