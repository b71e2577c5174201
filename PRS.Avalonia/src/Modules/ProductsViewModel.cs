/*
 * Shows a product list: a lookup model loads every product, a menu item opens a popup for choosing
 * product groups, and picking a row reloads that product by ID and opens its details. The chosen
 * groups are kept in _groups, and FilterShell tests lookup rows against them. An empty or null
 * choice lets every product through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia.Modules;

public partial class ProductsViewModel : ModuleViewModel
{
    public override string Title => "Products";
    
    [ObservableProperty]
    private ProductLookupModel _products;

    private List<ProductGroupShell> _groups = new List<ProductGroupShell>();
	public ProductsViewModel()
	{
		Products = new ProductLookupModel(DataAccess, () => Filter.All<Product>(),
			() => DefaultCacheFileName<ProductLookupShell>());
		
		PrimaryMenu.Add(new AvaloniaMenuItem(Images.lines, SelectGroupsClicked));
	}

	protected override async Task<TimeSpan> OnRefresh()
	{
		await Products.RefreshAsync(false);
		return TimeSpan.Zero;
	}

	private async Task<bool> SelectGroupsClicked()
    {
	    // The popup starts from the current selection, and its result replaces _groups.
	    _groups = await Navigation.Popup<ProductsMenuViewModel, List<ProductGroupShell>>(x =>
	    {
		    x.SelectedGroups = _groups;
	    }, true);
	    Products.Search();
	    return true;
    }

    [RelayCommand]
    private async Task<bool> ProductSelected(ProductLookupShell product_lookup)
    {
	    // The full record is loaded by the lookup row's ID. If none is found, the method returns
	    // false and does not navigate.
	    var product = new ProductModel(DataAccess, () => Filter<Product>.Where(x => x.ID).IsEqualTo(product_lookup.ID));
	    
	    await product.RefreshAsync(true);

	    if (product.FirstOrDefault() == null)
	    {
		    return false;
	    }

	    Navigation.Navigate<ProductDetailsViewModel>(model =>
	    {
		    model.ProductShell = product.FirstOrDefault();
	    });

	    return true;
    }

    public bool FilterShell(IShell shell)
    {
	    if (shell is not ProductLookupShell product)
		    return false;

	    if (_groups == null || _groups.Any() == false)
		    return true;
				
	    // A product passes only if its GroupID matches a chosen group's ID.
	    return _groups.Select(g => g.ID).ToHashSet().Contains(product.GroupID);
    }
}
