/*
 * Holds a user's settings for the residential dashboard: month offset, keyword, status text, tax
 * basis, filter field and the three colour limits that GetRowStyle compares against.
 */
using Selnoto.Classes; 
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;
using PrivaTor.WidgetGroups;

namespace PrivaTor.Dashboards;

public class ResidentialDashboardProperties 
    : IUserConfigurationSettings, IDashboardProperties
{
    /// <summary>
    /// Zero means the current month; the dashboard's month list offers offsets 0 to 11.
    /// </summary>
    public int MonthOffset {get;set;}

    public string ResidentialKeyword {get;set;}="RESIDENTIAL";
    public string WonStatusKeyword {get;set;}="Won";

    public bool IncludeGST {get;set;} = true;
    public ResidentialFilterMode FilterMode { get; set; }
    //numbers for trafic lighting for product overview
    public double RedLimit {get;set;} = 50000;
    public double OrangeLimit {get;set;} = 75000;
    public double YellowLimit {get;set;} = 100000;
}

public class ResidentialDashboardElement : DashboardElement<ResidentialDashboard, Residential, ResidentialDashboardProperties>{}
