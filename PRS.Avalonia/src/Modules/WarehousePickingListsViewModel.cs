/*
 * Backs the picking lists module: it builds a model over every picking list, reloads that model
 * whenever the module refreshes, and opens the edit view model for whichever list the user
 * selects.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class WarehousePickingListsViewModel : ModuleViewModel
{
    public override string Title => "Picking Lists";

    [ObservableProperty]
    private PickingListModel? _pickingLists;
    
    public WarehousePickingListsViewModel()
    {
        PickingLists = new PickingListModel(DataAccess, () => new Filter<PickingList>().All());
    }

    [RelayCommand]
    private void ListSelected(PickingListShell list)
    {
        // The lambda runs on the edit view model that navigation creates, handing it the chosen
        // shell before it is shown.
        Navigation.Navigate<WarehousePickingListEditViewModel>((x) => x.PickingList = list);
    }
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        await PickingLists!.RefreshAsync(false);
        return TimeSpan.Zero;
    }
}
