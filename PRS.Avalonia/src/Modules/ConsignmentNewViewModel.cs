/*
 * Lets the user pick a supplier, then creates, saves and opens a new consignment for it.
 * CreateConsignment does nothing until SelectSupplier has set Supplier, and it passes the created
 * shell to the edit view after saving.
 */
using Avalonia.Platform;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class ConsignmentNewViewModel : ModuleViewModel
{
    public override string Title => "New Consignment";
    
    [ObservableProperty]
    private SupplierShell? _supplier = null;
    
    [ObservableProperty]
    private string? _consignmentCode;
    
    [ObservableProperty]
    private ConsignmentModel? _newConsignmentModel;

    [ObservableProperty]
    private ConsignmentShell? _newConsignment;

    public ConsignmentNewViewModel()
    {
        // The filter matches no records, so the model starts empty and holds only the item created
        // here.
        NewConsignmentModel = new ConsignmentModel(DataAccess,
            () => new Filter<Selnoto.Classes.Consignment>().None(),
            null);
    }

    [RelayCommand]
    private async Task SelectSupplier()
    {
        var supplier = await SelectionViewModel.SelectSupplier(null);
        // Cancelling the selection keeps any supplier chosen earlier.
        if (supplier is null)
            return;
        Supplier = supplier;
    }

    [RelayCommand]
    private void CreateConsignment()
    {
        if (Supplier is null)
            return;

        // A missing or empty code becomes the current local time to the second, as fourteen
        // digits.
        if (ConsignmentCode is null || ConsignmentCode == "")
            ConsignmentCode = DateTime.Now.ToString("yyyyMMddHHmmss");
        
        NewConsignment = NewConsignmentModel.CreateItem();
        NewConsignment.Number = ConsignmentCode;
        NewConsignment.SupplierID = Supplier.ID;
        NewConsignment.SupplierName = Supplier.Name;

        NewConsignmentModel.Save("Created Consignment in receivals on Mobile");
        
        Navigation.Navigate<ConsignmentEditViewModel>(x => x.Consignment = NewConsignment);
    }
}
