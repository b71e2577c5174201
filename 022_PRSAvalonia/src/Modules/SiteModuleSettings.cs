using System;
using ObmeLor.Configuration;
using PRS.Avalonia.Applications;

namespace PRS.Avalonia.Modules;

public class SiteModuleSettings : ILocalConfigurationSettings
{
    /// <summary>
    /// Guid.Empty means no job has been chosen yet.
    /// </summary>
    public Guid JobID { get; set; } = Guid.Empty;
}
