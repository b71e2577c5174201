/*
 * Code-behind that builds the view's XAML-defined layout on construction.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class AddNotificationsView : UserControl
{
    public AddNotificationsView()
    {
        InitializeComponent();
    }
}
