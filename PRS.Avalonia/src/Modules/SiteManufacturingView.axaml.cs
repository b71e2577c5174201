/*
 * Code-behind for the site manufacturing view, which only loads its markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using ObmeLor.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class SiteManufacturingView : UserControl
{
    public SiteManufacturingView()
    {
        InitializeComponent();
    }
}
