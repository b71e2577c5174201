/*
 * Module view model holding a purchase order item; its generated receive command stamps the
 * received date on that item, then saves it with a note.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace PRS.Avalonia.Modules;

public partial class ReceiveViewModel : ModuleViewModel
{
    public override string Title => "Receive Item";

    [ObservableProperty] private PurchaseOrderItemShell _item;

    [RelayCommand]
    private async Task ReceiveStock()
    {
        // Item must be assigned before the command runs; the date uses local time.
        Item.ReceivedDate = DateTime.Now;
        
        await Item.SaveAsync("Saved on Mobile Device");
    }
}
