/*
 * Main window, whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using ObmeLor.Avalonia;

namespace PRS.DigitalKey;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        

    }
}
