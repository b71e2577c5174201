using System.Windows;

namespace DbReload;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
