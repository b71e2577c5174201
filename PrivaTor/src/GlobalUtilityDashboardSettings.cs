/*
 * Global configuration holding shared dashboard favourites and custom dashboard definitions; the
 * constructor starts both lists empty so callers can add items without null checks.
 */
using System.Collections.Generic;
using ObmeLor.Configuration;

namespace PrivaTor;

public class GlobalUtilityDashboardSettings : IGlobalConfigurationSettings
{
    public List<DashboardFavourite> Favourites { get; set; }
    
    public List<CustomDashboardDefinition> CustomDashboards { get; set; }

    public GlobalUtilityDashboardSettings()
    {
        Favourites = new List<DashboardFavourite>();
        CustomDashboards = new List<CustomDashboardDefinition>();
    }
}
