using Avalonia.Controls;

namespace PRS.Avalonia;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the AXAML layout; it must run before named controls are used.
        InitializeComponent();
    }
}
