/*
 * User control whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;

namespace PRS.Avalonia.Login;

public partial class PinView : UserControl
{
    public PinView()
    {
        // Builds the controls declared in the markup.
        InitializeComponent();
    }
}
