/*
 * Code-behind for a picking list editor that turns a long press on an item's button into the view
 * model's HoldCommand, passing along the item shell held in the button's Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;

namespace PRS.Avalonia.Modules
{
    public partial class EditPickingListView : UserControl
    {
        public EditPickingListView()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Holds the last button whose hold gesture started.
        /// </summary>
        private Button? _heldButton;
        
        private void Button_Holding(object? sender, HoldingRoutedEventArgs e)
        {
            // Only buttons tagged with a PickingListItemShell respond; other senders are ignored.
            if (sender is not Button { Tag: PickingListItemShell shell } button)
                return;
            // Acts once per gesture, on Started, so Completed or Cancelled states do not run the
            // command again.
            if(e.HoldingState == HoldingState.Started)
            {
                _heldButton = button;
                // With any other DataContext the button is still recorded, but no command runs.
                if (DataContext is EditPickingListViewModel model)
                    model.HoldCommand.Execute(shell);
            }
        }
        
    }
}
