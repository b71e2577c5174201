/*
 * Sends button presses in this view to the view model when the button's Tag is a
 * PurchaseOrderItemShell: a hold runs HoldCommand, a plain click runs ClickCommand. The held
 * button is remembered so that its next click is dropped rather than also running ClickCommand.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PRS.Avalonia.Modules;

public partial class PurchaseOrderView : UserControl
{
    private Button? _heldButton = null;
    
    public PurchaseOrderView()
    {
        InitializeComponent();
    }

    private void Button_Holding(object? sender, HoldingRoutedEventArgs e)
    {
        if (sender is not Button button) return;

        if (button.Tag is not PurchaseOrderItemShell shell)
            return;
        
        if (e.HoldingState == HoldingState.Started)
        {
            _heldButton = button;
            if (DataContext is PurchaseOrderViewModel viewModel)
            {
                viewModel.HoldCommand.Execute(shell);
            }
        }
    }

    private void Button_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;

        if (button.Tag is not PurchaseOrderItemShell shell)
            return;

        // The first click on a button after it was held is dropped and the field is cleared, so
        // the next click on it runs ClickCommand again.
        if (button == _heldButton)
        {
            _heldButton = null;
            return;
        }

        if (DataContext is PurchaseOrderViewModel viewModel)
        {
            viewModel.ClickCommand.Execute(shell);
        }
    }
}
