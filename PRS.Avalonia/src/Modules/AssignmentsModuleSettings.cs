using System;

using ObmeLor.Configuration;

namespace PRS.Avalonia.Modules;

public class AssignmentsModuleSettings: ILocalConfigurationSettings
{
    /// <summary>
    /// Defaults to DateTime.MinValue when never set.
    /// </summary>
    public DateTime Date { get; set; }
    /// <summary>
    /// Not initialized here, so it stays null until assigned.
    /// </summary>
    public Guid[] Employees { get; set; }
    
    public AssignmentsViewType ViewType { get; set; }
}
