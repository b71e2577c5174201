/*
 * Locally stored site settings holding a job ID that defaults to Guid.Empty.
 */
using System;
using ObmeLor.Configuration;

namespace PRS.Avalonia.Modules;

public class SiteModuleSettings : ILocalConfigurationSettings
{
    public Guid JobID { get; set; } = Guid.Empty;
}
