using Avalonia;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Avalonia.Platform.Desktop;

namespace BRIVOTO.DigitalKey;

sealed class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
    {
        PlatformTools.Register<IPdfRenderer, Desktop_PdfRenderer>();
        PlatformTools.Register<IBluetooth, Desktop_Bluetooth>();
        PlatformTools.Register<IAppVersion, Desktop_AppVersion>();
        PlatformTools.Register<IImageTools, Desktop_ImageTools>();
        PlatformTools.Register<IPermissions, Desktop_Permissions>();
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
