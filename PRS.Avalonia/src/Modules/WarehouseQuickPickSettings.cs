/*
 * Holds the current picking list ID as a local configuration setting.
 */
using ObmeLor.Configuration;

namespace PRS.Avalonia.Modules;

public class WarehouseQuickPickSettings : ILocalConfigurationSettings
{
    public Guid CurrentPickingListID { get; set; } = Guid.Empty;
}
