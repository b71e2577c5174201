/*
 * Code-behind that builds a user control's markup layout when constructed.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class ReceiveView : UserControl
{
    public ReceiveView()
    {
        InitializeComponent();
    }
}
