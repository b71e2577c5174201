using ObmeLor.Avalonia;

namespace PRS.Avalonia;

/// <summary>
/// Interaction logic for OrderPOSView.xaml
/// </summary>
public partial class OrderPOSView: ModuleViewControl<OrderPOSViewModel>
{

    public OrderPOSView()
    {
        // InitializeComponent loads the XAML layout and must run before any named controls are
        // used.
        InitializeComponent();
    }
}
