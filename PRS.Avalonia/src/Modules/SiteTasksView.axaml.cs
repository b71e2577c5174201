/*
 * Code-behind that only loads the view's markup in its constructor.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class SiteTasksView : UserControl
{
    public SiteTasksView()
    {
        InitializeComponent();
    }
}
