/*
 * Builds a menu item for each map layer, copying its name and enabled flag, when the view loads
 * with keepAlive, and drops the list otherwise.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Projections;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules;

public partial class EquipmentMapsMenuItem : ObservableObject
{
    [ObservableProperty]
    private string description = "";

    [ObservableProperty]
    private bool selected;
}

public partial class EquipmentMapsMenuViewModel : CoreViewModel
{
    [ObservableProperty]
    private ObservableCollection<EquipmentMapsMenuItem>? items;

    protected override async Task Load(bool keepAlive, CancellationToken cancellationToken)
    {
        await base.Load(keepAlive, cancellationToken);
        if (keepAlive)
        {
            // Takes a snapshot of the layers, so later layer changes do not alter this menu until
            // the next load.
            var layers = Map.Layers.ToList();

            Items = new ObservableCollection<EquipmentMapsMenuItem>(layers.Select(x => new EquipmentMapsMenuItem()
            {
                Description = x.Name,
                Selected = x.Enabled
            }));
        }
        else
        {
            // Set to null, not to an empty collection, when keepAlive is false.
            Items = null;
        }
    }
}
