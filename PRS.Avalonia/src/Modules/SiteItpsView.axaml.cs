/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PRS.Avalonia.Modules;

public partial class SiteItpsView : UserControl
{
    public SiteItpsView()
    {
        InitializeComponent();
    }
}
