/*
 * Module view model that lists consignments which have no closed date and still have unreceived
 * items, and reloads them each time the module is activated. A menu button opens the
 * new-consignment screen. Selecting a shell opens the edit screen with that consignment already
 * set on its model.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class WarehouseReceiveViewModel : ModuleViewModel
{
    public override string Title => "Receive Stock";

    [ObservableProperty]
    private ConsignmentModel _consignments;

    public WarehouseReceiveViewModel()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, CreateConsignment));

        // The filter keeps rows whose Closed equals DateTime.MinValue and whose UnreceivedItems is
        // nonzero; the filter and the cache file name are passed as lambdas rather than fixed
        // values.
        Consignments = new ConsignmentModel(DataAccess,
            () => Filter<Consignment>.Where(x => x.Closed).IsEqualTo(DateTime.MinValue)
                .And(x => x.UnreceivedItems).IsNotEqualTo(0), () => this.DefaultCacheFileName<ConsignmentShell>());
    }

    protected override async Task OnActivated()
    {
        await Consignments.RefreshAsync(true);

        await base.OnActivated();
    }

    [RelayCommand]
    private void CreateConsignment()
    {
        Navigation.Navigate<ConsignmentNewViewModel>(null);
    }

    [RelayCommand]
    private void SelectConsignment(ConsignmentShell shell)
    {
        Navigation.Navigate<ConsignmentEditViewModel>(model =>
        {
            model.Consignment = shell;
        });
    }
}
