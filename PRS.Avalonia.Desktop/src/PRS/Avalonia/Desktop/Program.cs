using Avalonia;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Avalonia.Platform.Desktop;

namespace PRS.Avalonia.Desktop;

sealed class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);
    
    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        // Every platform service must be registered before the AppBuilder is configured, so that
        // later code can resolve it.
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
