/*
 * Code-behind for the site measurements view, which only loads its markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

using Avalonia.Styling;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class SiteMeasurementsView : UserControl
{
    public SiteMeasurementsView()
    {
        InitializeComponent();
    }
}
