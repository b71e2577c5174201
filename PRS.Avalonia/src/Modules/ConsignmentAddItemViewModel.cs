/*
 * Backs a popup that lists unreceived purchase order items for a supplier. The constructor builds
 * and refreshes that list, and the Ok and Cancel commands close the popup with the selected item
 * or with null. A converter supplies the display text for parcels.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;
using ObmeLor.Avalonia;

public partial class ConsignmentAddItemViewModel : BasePopupViewModel<PurchaseOrderItemModel>, IAlignedPopup
{
    [ObservableProperty] private PurchaseOrderItemModel _selectedItems;
    
    [ObservableProperty] private PurchaseOrderItemModel _unreceivedPurchaseOrderItems;
    [ObservableProperty] private SupplierShell _selectedSupplier;
    public HorizontalAlignment HorizontalAlignment => HorizontalAlignment.Stretch; 
    public VerticalAlignment VerticalAlignment => VerticalAlignment.Center;
    
    public ConsignmentAddItemViewModel()
    {
        // The lambda reads SelectedSupplier each time it runs. An item matches when its
        // ReceivedDate is still DateTime.MinValue and its SupplierCode equals the supplier's code,
        // which is null while no supplier is set.
        UnreceivedPurchaseOrderItems = new PurchaseOrderItemModel(ViewModelBase.DataAccess,
            () => Filter<Selnoto.Classes.PurchaseOrderItem>.Where(x => x.ReceivedDate).
                IsEqualTo(DateTime.MinValue).And(x => x.SupplierCode).IsEqualTo(SelectedSupplier?.Code), null);
        UnreceivedPurchaseOrderItems.Refresh(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        Close(null);
    }

    [RelayCommand]
    private void Ok()
    {
        Close(SelectedItems);
    }
}

public class SelectParcelConverter : ObmeLor.Avalonia.Converters.AbstractConverter<ConsignmentParcelShell, string>
{
    /// <summary>
    /// A null parcel shows the placeholder prompt instead of a description.
    /// </summary>
    protected override string Convert(ConsignmentParcelShell shell, object? parameter = null)
    {
        if (shell is not null)
            return shell.Description;
        return "Select Parcel";
    }
}
