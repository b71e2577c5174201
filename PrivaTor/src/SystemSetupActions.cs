/*
 * Adds two setup entries for external integration settings, each shown only when the user holds
 * its edit permission. Both load a global configuration, let the settings grid check its queries,
 * and open the grid as an editor on that single item. The configuration is saved only when the
 * edit is confirmed.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using Selnoto.Classes;
using PrivaTor.Integrations.V6.Grids;

namespace PrivaTor
{
    public static class SystemSetupActions
    {
        public static void ERPStatuses(IPanelHost host)
        {
            host.CreateSetupActionIf(
                "Logikal/ReynaPro Settings",
                Resources.logikal,
                (action) =>
                {
                    var config = new GlobalConfiguration<LogikalSettings>().Load();

                    var grid = new LogikalSettingsGrid();

                    grid.CheckLogikalQueries(config);

                    // Saves only when EditItems returns true; otherwise the loaded configuration
                    // is dropped unsaved.
                    if(grid.EditItems(new[] { config }))
                    {
                        new GlobalConfiguration<LogikalSettings>().Save(config);
                    }

                },
                Security.IsAllowed<Selnoto.Classes.SecurityDescriptors.EditLogikalSettings>());
            
            
            host.CreateSetupActionIf(
                "V6 Settings",
                Resources.v6,
                (action) =>
                {
                    var config = new GlobalConfiguration<V6Settings>().Load();

                    var grid = new V6SettingsGrid();

                    grid.CheckV6Queries(config);

                    if(grid.EditItems(new[] { config }))
                    {
                        new GlobalConfiguration<V6Settings>().Save(config);
                    }

                },
                Security.IsAllowed<Selnoto.Classes.SecurityDescriptors.EditV6Settings>());
        }
    }
}
