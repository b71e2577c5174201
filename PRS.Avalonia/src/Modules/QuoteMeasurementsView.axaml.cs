/*
 * Code-behind for the site measurements view, which only loads its XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PRS.Avalonia.Modules;

public partial class QuoteMeasurementsView : UserControl
{
    public QuoteMeasurementsView()
    {
        InitializeComponent();
    }
}
