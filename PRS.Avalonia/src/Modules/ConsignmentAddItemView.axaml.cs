/*
 * Code-behind for a user control; its constructor only loads the control's markup.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class ConsignmentAddItemView : UserControl
{
    public ConsignmentAddItemView()
    {
        InitializeComponent();
    }
}
