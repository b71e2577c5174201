/*
 * Code-behind for the forms module view; its constructor only loads the markup.
 */
using Avalonia.Controls;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class FormsView : UserControl
{
    public FormsView()
    {
        InitializeComponent();
    }
}
