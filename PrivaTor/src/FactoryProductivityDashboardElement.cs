/*
 * Declares a one-string settings type and an empty dashboard element that binds it to a dashboard
 * through generic arguments.
 */
using System.Linq.Expressions;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PrivaTor.WidgetGroups;

namespace PrivaTor;

public class FactoryProductivityDashboardProperties : IUserConfigurationSettings, IDashboardProperties
{
    public string Test { get; set; } = "Untitled";
}

/// <summary>
/// Adds no members, so all its behaviour comes from the generic base.
/// </summary>
public class FactoryProductivityDashboardElement : DashboardElement<FactoryProductivityDashboard, Manufacturing, FactoryProductivityDashboardProperties>
{
    
}
