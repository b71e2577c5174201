using System.Windows;
using System.Windows.Controls;

namespace DbReload;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the window from its XAML.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
    }
}
