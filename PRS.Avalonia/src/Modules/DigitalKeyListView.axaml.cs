/*
 * Avalonia user control with no code-behind logic; its constructor only loads the control's XAML
 * layout.
 */
using Avalonia.Controls;


namespace PRS.Avalonia.Modules;

public partial class DigitalKeyListView : UserControl
{
    public DigitalKeyListView()
    {
        InitializeComponent();
    }
    
}
