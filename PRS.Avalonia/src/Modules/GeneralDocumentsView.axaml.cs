/*
 * Code-behind for the general documents view; loads its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PRS.Avalonia.Modules;

public partial class GeneralDocumentsView : UserControl
{
    public GeneralDocumentsView()
    {
        InitializeComponent();
    }
}
