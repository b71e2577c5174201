/*
 * Shows the stock holdings of one product. The holdings model starts with the Filter.None filter.
 * Setting ProductShell replaces that filter with one keyed on the product's ID, and OnRefresh
 * reloads the holdings through the model.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis; 
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

using ObmeLor.Core;
using ObmeLor.Avalonia;

using Selnoto.Classes;

using CommunityToolkit.Mvvm.ComponentModel;

namespace PRS.Avalonia.Modules;

public partial class ProductDetailsViewModel : ModuleViewModel
{
    [ObservableProperty] private ProductShell _productShell;
    
    public override string Title => "Product Details";

    private List<ProductGroupShell> _groups = new List<ProductGroupShell>();
    
    [ObservableProperty] private StockHoldingModel _stockHoldings = new StockHoldingModel(DataAccess, () => Filter.None<StockHolding>(), null);
    
    public ProductDetailsViewModel(): base()
    {
        
    }
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        await StockHoldings.RefreshAsync(true);
        return TimeSpan.Zero;
    }
    
    partial void OnProductShellChanged(ProductShell value)
    {
        // A null product leaves the previous filter in place, so the last product's holdings stay
        // selected.
        if (value != null)
        {
            // Matches holdings whose Product.ID equals the new product's ID.
            StockHoldings.Filter = () => Filter<StockHolding>.Where(x => x.Product.ID).IsEqualTo(value.ID);
        }
    }
}
