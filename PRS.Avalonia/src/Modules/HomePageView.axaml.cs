/*
 * Backs a user control and supplies a static converter that yields true only for the Connected
 * connection status and false for any other.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace PRS.Avalonia.Modules;

public partial class HomePageView : UserControl
{
    public HomePageView()
    {
        InitializeComponent();
    }

    public static IValueConverter IsConnectedStatusConverter = new FuncValueConverter<ObmeLor.Avalonia.ConnectionStatus, bool>(x => x == ObmeLor.Avalonia.ConnectionStatus.Connected);
}
