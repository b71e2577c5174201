/*
 * Local configuration settings record that carries a single job identifier.
 */
using ObmeLor.Configuration;

namespace PRS.Avalonia.Modules;

internal class ManufacturingDesignListSettings : ILocalConfigurationSettings
{
    public Guid JobID { get; set; }
}
