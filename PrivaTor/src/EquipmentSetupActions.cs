/*
 * Adds equipment entries to a setup panel host: each public method takes an IPanelHost and
 * registers one action with a caption, an icon and a private click handler. The GPS tracker entry
 * loads a GlobalConfiguration, shows it in DynamicGridUtils.EditObject and writes it back only
 * when the editor reports acceptance. The other five handlers each open a MasterList dialog for
 * one entity type, and their registrations pass that same type to CreateSetupActionIfCanView. The
 * methods share no state, so the host can call them in any order.
 */
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor;

public static class EquipmentSetupActions
{

    public static void GeoTrackerSettings(IPanelHost host)
    {
        host.CreateSetupAction("GPS Tracker Settings", Lucide.map, GeoTrackerSettings_Click);
    }

    private static void GeoTrackerSettings_Click(PanelAction action)
    {
        // A new configuration is created and loaded on every click; nothing is cached between
        // clicks.
        var configuration = new GlobalConfiguration<GPSTrackerSettings>(string.Empty);
        var settings = configuration.Load();

        // If EditObject returns false, Save is skipped and the edited object is simply discarded.
        if (DynamicGridUtils.EditObject(settings))
            configuration.Save(settings);
    }
    
    public static void TrackerTypes(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<GPSTrackerType>("Tracker Types", Lucide.map_pin_house, TrackerTypes_Click);
    }

    private static void TrackerTypes_Click(PanelAction action)
    {
        var list = new MasterList(typeof(GPSTrackerType));
        list.ShowDialog();
    }

    public static void WebStickers(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<WebSticker>("Stickers", Lucide.barcode, Stickers_Click);
    }

    private static void Stickers_Click(PanelAction action)
    {
        var list = new MasterList(typeof(WebSticker));
        list.ShowDialog();
    }

    public static void DigitalKeys(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<DigitalKey>("Digital Keys", Lucide.key_round, DigitalKeys_Click); 
    }

    private static void DigitalKeys_Click(PanelAction action)
    {
        var list = new MasterList(typeof(DigitalKey));
        list.ShowDialog();
    }

    public static void FuelTypes(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<EquipmentFuelType>("Equipment Fuel Types", Lucide.fuel, EquipmentFuelTypeList_Click);
    }

    private static void EquipmentFuelTypeList_Click(PanelAction action)
    {
        var list = new MasterList(typeof(EquipmentFuelType));
        list.ShowDialog();
    }

    public static void EquipmentGroups(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<EquipmentGroup>("Equipment Groups", Lucide.group, EquipmentGroupList_Click);
    }

    private static void EquipmentGroupList_Click(PanelAction action)
    {
        var list = new MasterList(typeof(EquipmentGroup));
        list.ShowDialog();
    }
}
