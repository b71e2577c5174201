/*
 * Lets the user fill a picking-list item from stock holdings of its product. Clicking a holding
 * adds an entered quantity to the item and records that holding's location. If the item is still
 * short, the user may move the remainder into a new item before navigating back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class SelectProductViewModel : ModuleViewModel
{
    public override string Title => "Select Location";

    [ObservableProperty] private StockHoldingModel _holdings;
    [ObservableProperty] private PickingListItemShell  _item;
    [ObservableProperty] private PickingListItemModel _items;
    
    public SelectProductViewModel()
    {
        // The filter lambda reads Item.ProductID only when invoked, so Item must be set before
        // holdings refresh.
        Holdings = new StockHoldingModel(DataAccess, () => FilterBuilder.IsEqualTo(Filter<StockHolding>.Where(x => x.Product.ID), Item.ProductID), null);
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        await Task.WhenAll(
            Holdings.RefreshAsync(true)
        );
        return TimeSpan.Zero;
    }

    [RelayCommand]
    private async Task HoldingClicked(StockHoldingShell shell)
    {
        var quantity = await DoubleDialog.Execute("Select Quantity", 0.0);
        
        // A null result or a negative entry counts as zero, so -3 adds nothing.
        quantity = Math.Max(0.0, quantity ?? 0);
        
        Item.Quantity += quantity!.Value;
        Item.LocationID = shell.LocationID;

        if (Item.Quantity < Item.ActualQuantity)
        {
            var result = await OptionDialog.Execute("Would you like to select another Location?", "Yes", "No");

            if (result == "Yes")
            {
                var newItem = Items.AddItem();
                
                newItem.StyleID = Item.StyleID;
                newItem.DimensionsUnitID = Item.DimensionsUnitID;
                newItem.ProductID = Item.ProductID;
                newItem.JobID = Item.JobID;
                
                Item.LocationID = shell.LocationID;
                
                // The new item takes the shortfall: with ActualQuantity 10 and Quantity 4, it gets
                // 6 and this item drops to 4.
                newItem.ActualQuantity = Item.ActualQuantity - Item.Quantity;
                Item.ActualQuantity = Item.Quantity;
            }
        }
        
        Navigation.Back();
    }
}
