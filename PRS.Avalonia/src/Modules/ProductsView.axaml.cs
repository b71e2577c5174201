/*
 * Code-behind that keeps the view model taken from DataContext and hands the list's shell filter
 * to it.
 */
using System;
using Avalonia.Controls;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class ProductsView : UserControl
{
    private ProductsViewModel _viewModel = null!;
    
    public ProductsView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The as cast yields null when DataContext is not a ProductsViewModel.
        _viewModel = (DataContext as ProductsViewModel)!;
    }
    
    private bool PrsListView_FilterShell(IShell shell)
    {
        // Every shell passes the filter while no view model is attached.
        if (_viewModel == null) return true;
        return _viewModel.FilterShell(shell);
    }
}
