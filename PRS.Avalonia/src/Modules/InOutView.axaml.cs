
/*
 * Code-behind that forwards data grid refresh and row-loading events to commands on the
 * InOutViewModel held in DataContext.
 */
namespace PRS.Avalonia.Modules;
using global::Avalonia.Controls;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

public partial class InOutView : UserControl
{
    /// <summary>
    /// Null unless DataContext is an InOutViewModel, which both handlers require.
    /// </summary>
    private InOutViewModel? Model => DataContext as InOutViewModel;
    
    public InOutView()
    {
        InitializeComponent();
    }
    private void Grid_OnRefreshRequested(object? sender, AvaloniaDataGridRefreshRequestedEventArgs e)
    {
        Model!.RefreshCommand.Execute(null);
    }
    
    private void Grid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        // The row being loaded is the command parameter.
        Model!.LoadRowCommand.Execute(e.Row);
    }
}
