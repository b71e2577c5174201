/*
 * Holds editable dashboard settings (a residential keyword, comma-separated status keyword lists
 * with per-list weights, and three colour limits) and ties them, with Residential, to
 * SalesmanWorkloadDashboard through a dashboard element.
 */
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PrivaTor.WidgetGroups;

namespace PrivaTor.Dashboards;

public class SalesmanWorkloadProperties : IUserConfigurationSettings, IDashboardProperties
{
    public string ResidentialKeyword { get; set; } = "RESIDENTIAL";

    /// <summary>
    /// Each default packs several keywords into one comma-separated string.
    /// </summary>
    public string InitialStatusKeywords { get; set; } = "New,Request";
    public string CurrentStatusKeywords { get; set; } = "Initial,Current,Active,In Progress";
    public double InitialWeight { get; set; } = 1.0;
    public double CurrentWeight { get; set; } = 0.5;

    /// <summary>
    /// Default limits rise 10, 15, 20 from lime to orange.
    /// </summary>
    public double LimeLimit { get; set; } = 10;
    public double YellowLimit { get; set; } = 15;
    public double OrangeLimit { get; set; } = 20;
}

public class SalesmanWorkloadDashboardElement : DashboardElement<SalesmanWorkloadDashboard, Residential,
    SalesmanWorkloadProperties>
{
}
