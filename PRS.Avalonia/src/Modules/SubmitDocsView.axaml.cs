/*
 * Routes presses on document buttons to the view model: a started hold runs HoldCommand with the
 * button's tagged shell, and a click runs ClickCommand. Both handlers share _heldButton, so a
 * click that follows a hold on the same button runs neither command.
 */
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Metadata;
using Avalonia.Media;
using PRS.Avalonia.Modules;
using ObmeLor.Avalonia;
using Avalonia.Media.Immutable;

namespace PRS.Avalonia.Modules
{
    public partial class SubmitDocsView : UserControl
    {
        /// <summary>
        /// Set when a hold starts and cleared by the next click on that button.
        /// </summary>
        private Button? _heldButton;

        public SubmitDocsView()
        {
            InitializeComponent();
        }

        private void Button_Holding(object? sender, HoldingRoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DataEntryDocumentShell shell)
            {
                if (e.HoldingState == HoldingState.Started)
                {
                    _heldButton = button;
                    ((SubmitDocsViewModel?)DataContext)?.HoldCommand.Execute(shell);
                }
            }
        }

        private void Button_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DataEntryDocumentShell shell)
            {
                // Consuming the marker here means only one click per hold is swallowed.
                if (button == _heldButton)
                {
                    _heldButton = null;
                    return;
                }
                
                ((SubmitDocsViewModel?)DataContext)?.ClickCommand.Execute(shell);
            }
        }
    }
}
