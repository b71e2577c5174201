/*
 * Per-user dashboard configuration: a string-to-string dashboard map, personal favourites, a
 * Selected number and an auto-hide flag. The constructor creates both collections, so a new
 * instance starts with empty collections rather than nulls.
 */
using System.Collections.Generic;
using ObmeLor.Configuration;

namespace PrivaTor
{
	public class UtilityDashboardSettings: IUserConfigurationSettings
	{
		public UtilityDashboardSettings() {
            Dashboards = new Dictionary<string, string>();
            Favourites = new List<DashboardFavourite>();
        }
		
		public Dictionary<string, string> Dashboards { get; set; }
        
        public List<DashboardFavourite> Favourites { get; set; }
        
        public int Selected { get; set; }
        
        public bool AutoHide { get; set; }
    }
}
