using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class NotificationsView : UserControl
{
    public NotificationsView()
    {
        // Loads the paired XAML, so nothing built from markup exists before this call.
        InitializeComponent();
    }
}
