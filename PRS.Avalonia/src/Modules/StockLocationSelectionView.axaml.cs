/*
 * Code-behind for a user control that keeps its data context as a typed view model and forwards
 * shell filtering to it, accepting every shell while no such model is set.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace PRS.Avalonia.Modules
{
    public partial class StockLocationSelectionView : UserControl
    {
        private StockLocationSelectionViewModel ViewModel;
        public StockLocationSelectionView()
        {
            InitializeComponent();
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // This is null when the new data context is not a StockLocationSelectionViewModel, so
            // the filter then accepts all shells.
            ViewModel = DataContext as StockLocationSelectionViewModel;
        }

        private bool PrsListView_FilterShell(ObmeLor.Avalonia.IShell shell) => ViewModel?.FilterShell(shell) ?? true;
    }
}
