/*
 * Registers the manufacturing setup entries on an IPanelHost in one call to Standard. Four entries
 * open a MasterList dialog for an entity type, and one edits global TreatmentPOSettings, saving
 * only when the editor reports acceptance. The optional factorySettingsClosed callback lets the
 * caller react after the factory list closes.
 */
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor;

public static class ManufacturingSetupActions
{
    public static void Standard(IPanelHost host, Action? factorySettingsClosed = null)
    {
        //Always check security
        host.CreateSetupActionIf<CanViewFactorySettings>("Factory Settings", Lucide.object_ungroup, 
            (action) =>
                {
                    MasterList list = new(typeof(ManufacturingFactory));
                    list.ShowDialog();
                    // Invoked only after ShowDialog returns; the null-conditional call makes the
                    // callback optional, so passing nothing simply skips it.
                    factorySettingsClosed?.Invoke();
                }
            );
        
        host.CreateSetupActionIfCanView<ManufacturingTemplate>("Manufacturing Templates", Lucide.settings_2, 
            (action) =>
            {
                // Only this list gets the extra constructor arguments; the other lists use the
                // single-argument form.
                MasterList list = new(typeof(ManufacturingTemplate), "Factory.Name", null, true);
                list.ShowDialog();
            });
        
        host.CreateSetupActionIfCanView<ManufacturingTrolley>("Manufacturing Trolleys", Lucide.cog,
            (action) =>
            {
                MasterList list = new(typeof(ManufacturingTrolley));
                list.ShowDialog();
            });
        
        host.CreateSetupActionIfCanView<ManufacturingLostTime>("Lost Time Types", Lucide.layout_template, 
            (action) =>
            {
                MasterList list = new(typeof(ManufacturingLostTime));
                list.ShowDialog();
            });
        
        host.CreateSetupActionIf<CanCreateTreatmentPO>("Treatment PO Settings", Lucide.shopping_cart,
            (action) =>
            {
                // Loaded fresh on each click and saved only if EditObject returns true.
                var configuration = new GlobalConfiguration<TreatmentPOSettings>(string.Empty);
                var settings = configuration.Load();

                if (DynamicGridUtils.EditObject(settings))
                    configuration.Save(settings);
            }
        );
    }
}
