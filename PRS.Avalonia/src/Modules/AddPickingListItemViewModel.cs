/*
 * Lists stock holdings through a catalogue model, and when one is chosen copies its style,
 * dimension unit and product onto the current picking-list item. It then asks for a quantity,
 * saves the item, invokes the caller's callback and navigates back.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Selnoto.Classes;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules
{
    public partial class AddPickingListItemViewModel: ModuleViewModel
    {
        public override string Title
        {
            get
            {
                return "Add Picking List Item";
            }
        }
        
        public AddPickingListItemViewModel()
        {
            Model = new CatalogueModel(DataAccess, () => Filter.All<StockHolding>(), null);
            Model.Refresh(true);
        }
        
        /// <summary>
        /// Must be set before SelectHolding runs, since the first assignment there dereferences it.
        /// </summary>
        [ObservableProperty] private PickingListItemShell _item;
        [ObservableProperty] private CatalogueModel _model;
        
        /// <summary>
        /// Optional callback, run after each successful save.
        /// </summary>
        public Action SavePickingListItems;
        
        [RelayCommand]
        private async Task SelectHolding(CatalogueShell holding)
        {
            Item.StyleID = holding.StyleID;
            Item.StyleDescription = holding.StyleDescription;
            Item.DimensionsUnitID = holding.DimensionsUnitID;
            Item.ProductID = holding.ProductID;
            Item.ProductCode = holding.ProductCode;
            Item.ProductName = holding.ProductName;

            var quantity = await DoubleDialog.Execute("Enter Quantity", Item.Quantity);

            // On a null result the copied holding fields stay on Item, but nothing is saved and
            // navigation stays here.
            if (quantity == null)
                return;

            Item.Quantity = quantity.Value;

            await Item.SaveAsync("Saved on Mobile Device");

            SavePickingListItems?.Invoke();
            
            Navigation.Back();
        }
    }
}
