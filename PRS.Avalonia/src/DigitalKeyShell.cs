/*
 * Read-only view of a digital key row whose DeviceId is filled from the entity's MacAddress
 * column.
 */
using ObmeLor.Core;
using ObmeLor.Avalonia;
using Selnoto.Classes;

#nullable enable

namespace PRS.Avalonia;

public class DigitalKeyShell : Shell<DigitalKeyModel, DigitalKey>
{
    public string Code => Get<string>();
    public string Name => Get<string>();
    public string DeviceId => Get<string>();

    protected override void ConfigureColumns(ShellColumns<DigitalKeyModel, DigitalKey> columns)
    {
        columns
            .Map("Code", x => x.Code)
            .Map("Name", x => x.Name)
            .Map("DeviceId", x => x.MacAddress);
    }

    /// <summary>
    /// Only Code and Name are returned as text-search values, so DeviceId is not among them.
    /// </summary>
    public override string[] TextSearchValues()
    {
        return [Code, Name];
    }
}
