/*
 * Lists purchase orders in two tabs, open and closed-or-cancelled, and navigates to the
 * single-order view to edit or add one. The list model is built once with an all-orders filter.
 * Each refresh reloads it and then narrows it by the selected tab, while switching tabs narrows
 * the already loaded data without reloading. A new order gets the first default category before
 * navigation.
 */
using Avalonia.Media;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules
{
    public partial class PurchaseOrdersViewModel : ModuleViewModel
    {
        public override string Title => "Orders";

        public PurchaseOrdersViewModel()
        {
            PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, AddPurchaseOrder));
            PurchaseOrders = new PurchaseOrderModel(DataAccess, () => Filter.All<PurchaseOrder>());
        }

        private void SearchPOs()
        {
            // Tab 0 shows orders with neither a closed nor a cancelled date; any other tab shows
            // orders with either date set.
            if(SelectedTab == 0)
            {
                PurchaseOrders.Search(x => x.ClosedDate.IsEmpty() && x.CancelledDate.IsEmpty());
            }
            else
            {
                PurchaseOrders.Search(x => !x.ClosedDate.IsEmpty() || !x.CancelledDate.IsEmpty());
            }
        }

        [RelayCommand]
        private void EditPurchaseOrder(PurchaseOrderShell purchaseOrder)
        {
            Navigation.Navigate<PurchaseOrderViewModel>(x => x.PurchaseOrder = purchaseOrder);
        }

        protected override async Task<TimeSpan> OnRefresh()
        {
            // The reload has to finish before SearchPOs, which filters what was loaded.
            await PurchaseOrders.RefreshAsync(false);
            SearchPOs();
            return TimeSpan.Zero;
        }

        private void AddPurchaseOrder()
        {
            PurchaseOrderShell purchaseOrder = PurchaseOrders.CreateItem();
            PurchaseOrderCategoryModel purchaseOrderCategories = new PurchaseOrderCategoryModel(DataAccess,
                () => FilterBuilder.IsEqualTo(Filter<PurchaseOrderCategory>.Where(x => x.IsDefault), true));
            purchaseOrderCategories.Refresh(true);
            // Takes the first category flagged IsDefault; an empty result makes First throw.
            purchaseOrder.CategoryID = purchaseOrderCategories.First().ID;
            purchaseOrder.CategoryCode = purchaseOrderCategories.First().Code;
            Navigation.Navigate<PurchaseOrderViewModel>(x =>
            {
                x.IsNew = true;
                x.PurchaseOrder = purchaseOrder;
            });
        }

        [ObservableProperty]
        private int _selectedTab;

        partial void OnSelectedTabChanged(int value)
        {
            SearchPOs();
        }

        [ObservableProperty]
        private PurchaseOrderModel _purchaseOrders;
    }
}
