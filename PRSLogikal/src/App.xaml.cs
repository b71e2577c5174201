using System.Windows;

namespace PRSLogikal;

public partial class App : Application
{
}
