/*
 * Site page offering two manufacturing sub-modules, a design list and a packet list. Each one is
 * registered with a callback that sets its SiteJob to this page's JobShell.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class SiteManufacturingViewModel : SiteModuleViewModel
{
    [ObservableProperty] private AvaloniaModuleCollection _modules;

    public SiteManufacturingViewModel()
    {
        Modules = new AvaloniaModuleCollection();

        Modules.Add<ManufacturingDesignListViewModel>("Design List", "View Design Details", Images.drawing,
            (model) =>
            {
                // JobShell is read when the callback runs, not when the module is registered.
                model.SiteJob = JobShell;
            });
        Modules.Add<ManufacturingPacketListViewModel>("Packet List", "View Packet Details", Images.map, (model) =>
        {
            model.SiteJob = JobShell;
        });
    }

    public override string Title => "Site Manufacturing";
}
