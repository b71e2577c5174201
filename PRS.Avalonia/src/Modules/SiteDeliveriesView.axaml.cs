/*
 * Avalonia user control whose constructor only loads the layout declared in its paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace PRS.Avalonia.Modules;

public partial class SiteDeliveriesView : UserControl
{
    public SiteDeliveriesView()
    {
        InitializeComponent();
    }
}
