/*
 * Shows a list of deliveries. The constructor builds a model over every delivery, with its cache
 * file name taken from DeliveryShell. A module refresh awaits the model's refresh. Selecting a
 * shell opens a DeliveryViewModel holding that shell.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;


namespace PRS.Avalonia.Modules;

public partial class DeliveryListViewModel : ModuleViewModel
{
    
    [ObservableProperty] private DeliveryModel _deliveries;

    public override string Title => "Delivery List";

    public DeliveryListViewModel() : base()
    {
        // The filter matches all deliveries. The filter and the cache file name are passed as
        // factories, not fixed values.
        Deliveries = new(DataAccess, () => new Filter<Delivery>().All(), () => DefaultCacheFileName<DeliveryShell>());
    }
        
    protected override async Task<TimeSpan> OnRefresh()
    {
        await Deliveries.RefreshAsync(false);
        return TimeSpan.Zero;
    }

    [RelayCommand]
    private void SelectDelivery(DeliveryShell shell)
    {
        // The callback sets the chosen shell on the DeliveryViewModel being opened.
        Navigation.Navigate<DeliveryViewModel>(model => model.Delivery = shell);
    }
}
