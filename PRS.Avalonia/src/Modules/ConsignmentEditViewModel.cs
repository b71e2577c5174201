/*
 * Backs the screen for editing one consignment, using three list models: the consignment's
 * purchase order items, its parcels, and purchase order items with no received date. Each model
 * takes a filter lambda that is evaluated when the model refreshes, so the lists follow whatever
 * Consignment and SelectedParcel hold at that moment. Activation refreshes all three lists. The
 * commands open the add-item and receive screens, or narrow Items to one parcel.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using PRS.Avalonia;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules
{
    public partial class ConsignmentEditViewModel: ModuleViewModel
    {
        [ObservableProperty]
        public partial ConsignmentShell? Consignment { get; set; }

        [ObservableProperty]
        [NotNull]
        public partial PurchaseOrderItemModel? Items { get; set; }
        
        [ObservableProperty]
        [NotNull]
        public partial ConsignmentParcelModel? Parcels { get; set; }

        [ObservableProperty]
        [NotNull]
        public partial PurchaseOrderItemModel? UnreceivedPurchaseOrderItems { get; set; }
        
        [ObservableProperty]
        public partial ConsignmentParcelShell? SelectedParcel { get; set; }
        
        public override string Title => "Edit Consignment";
        
        public ConsignmentEditViewModel()
        {
            PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, () =>
            {
                Navigation.Navigate<ConsignmentAddItemViewModel>(null!);
            }));
            
            // While Consignment is null these filters return None, so nothing loads until a
            // consignment is set.
            Items = new PurchaseOrderItemModel(DataAccess, () => Consignment is null ? new Filter<PurchaseOrderItem>().None() : Filter<PurchaseOrderItem>.Where(x => x.Consignment.ID).IsEqualTo(Consignment?.ID), null);
            Parcels = new ConsignmentParcelModel(DataAccess, () => Consignment is null ? new Filter<ConsignmentParcel>().None() : Filter<ConsignmentParcel>.Where(x => x.Consignment.ID).IsEqualTo(Consignment?.ID), null);
            // This filter does not match on the consignment; once one is set, it matches every
            // item whose ReceivedDate equals DateTime.MinValue.
            UnreceivedPurchaseOrderItems = new (DataAccess, () => Consignment is not null ? Filter<PurchaseOrderItem>.Where(x => x.ReceivedDate).IsEqualTo(DateTime.MinValue) : new Filter<PurchaseOrderItem>().None(), null);
        }

        protected override Task OnActivated()
        {
            // Refreshing on each activation lets the filters pick up the Consignment assigned
            // before navigation.
            Parcels.Refresh(false);
            Items.Refresh(false);
            UnreceivedPurchaseOrderItems.Refresh(false);
            return base.OnActivated();
        }

        [RelayCommand]
        private void AddItems()
        {
            var result = Navigation.Popup<ConsignmentAddItemViewModel>((Action<ConsignmentAddItemViewModel>?)null, true);
            // A null popup result leaves the unreceived list as it was.
            if (result is null) return;
            UnreceivedPurchaseOrderItems.Refresh();
        }
        
        [RelayCommand]
        public async Task SelectParcel()
        {
            var parcel = await SelectionViewModel.SelectParcel(Parcels);
            SelectedParcel = parcel;
            // Choosing no parcel restores the consignment-wide filter.
            if (parcel == null)
            {
                Items.Filter = () => Filter<PurchaseOrderItem>.Where(x => x.Consignment.ID).IsEqualTo(Consignment?.ID);
                Items.Refresh();
            }
            else
            {
                // The lambda reads SelectedParcel at refresh time, so a later change of parcel
                // changes the rows on the next refresh.
                Items.Filter = () => 
                    Filter<PurchaseOrderItem>.Where(x => x.ConsignmentParcel.ID).IsEqualTo(SelectedParcel.ID);
                Items.Refresh();
            }
        }

        [RelayCommand]
        private void SelectItem(PurchaseOrderItemShell shell)
        {
            // Both item commands open the receive screen with the tapped item assigned.
            Navigation.Navigate<ReceiveViewModel>(x => x.Item = shell);
        }
        
        [RelayCommand]
        private void SelectUnreceivedItem(PurchaseOrderItemShell shell)
        {
            Navigation.Navigate<ReceiveViewModel>(x => x.Item = shell);
        }
    }
}
