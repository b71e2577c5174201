using System.Data.SQLite;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BRIVOTO.Avalonia.Settings;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Avalonia.Platform.Desktop;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.Rpc;
using PRS.Avalonia.Login;
using PRS.Avalonia.Modules;
using Selnoto.Classes.SecurityDescriptors;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(PRS.Avalonia.Tests.LoginTests))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRS.Avalonia.Tests;

/// <summary>
/// The client's start as Program.Main makes it, signing in to a server started here: a SQLite
/// database with no licence (read-only, no ADMIN), whose one user, and that user's refusal of the
/// Quotes module, are written into the file before the server starts.
/// </summary>
public class LoginTests
{
    private const string Password = "secret";
    private static int _port;

    public static AppBuilder BuildAvaloniaApp()
    {
        // Settings, caches and the log go to a folder of this run's own.
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"avshell-{Guid.NewGuid():N}")).FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        PlatformTools.Register<IPdfRenderer, Desktop_PdfRenderer>();
        PlatformTools.Register<IAppVersion, Desktop_AppVersion>();
        PlatformTools.Register<IImageTools, Desktop_ImageTools>();
        PlatformTools.Register<IPermissions, Desktop_Permissions>();
        // Started before the app's dispatcher exists, so none of the server's work runs on it.
        _port = StartServer();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    private static int StartServer()
    {
        var file = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "test.dbs");
        CoreUtils.RegisterClasses();
        Selnoto.Classes.SelnotoUtils.RegisterClasses();
        DbFactory.Stores = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(),
            type => type is { IsClass: true, IsAbstract: false, IsGenericType: false } && type.GetInterfaces().Contains(typeof(IStore))).ToArray();
        new SQLiteProviderFactory(file) { Types = DbFactory.Entities.Where(x => x.IsClass && !x.IsGenericType && x.IsSubclassOf(typeof(Entity))).ToArray() }.Start();
        using (var connection = new SQLiteConnection($"Data Source={file}"))
        {
            connection.Open();
            var userID = Guid.NewGuid().ToString();
            Execute(connection, "INSERT INTO [User] ([ID], [UserID], [Password]) VALUES (@p0, @p1, @p2)", userID, "ALPHA", Password);
            Execute(connection, "INSERT INTO [UserSecurityToken] ([ID], [User.ID], [Descriptor], [Enabled]) VALUES (@p0, @p1, @p2, @p3)",
                Guid.NewGuid().ToString(), userID, new ViewMobileQuotingModule().Code, false);
        }

        DbFactory.ProviderFactory = new SQLiteProviderFactory(file);
        DbFactory.RPCPort = FreePort();
        DbFactory.Start();
        new RpcServer<RpcServerSocketTransport>(new RpcServerSocketTransport(DbFactory.RPCPort)).Start();
        return DbFactory.RPCPort;
    }

    private static void Execute(SQLiteConnection connection, string sql, params object[] values)
    {
        using var command = new SQLiteCommand(sql, connection);
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue($"@p{i}", values[i]);
        command.ExecuteNonQuery();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static MainWindow? _window;

    /// <summary>
    /// The profile is entered in the Settings page and saved, which starts the login page as the
    /// app does; returns the page the login goes on to.
    /// </summary>
    private static async Task<T> SignIn<T>(string url, string userID) where T : ViewModelBase
    {
        _window ??= new MainWindow { DataContext = new MainViewModel() };
        _window.Show();
        var main = (MainViewModel)_window.DataContext!;
        Navigation.Reset<SettingsViewModel>();
        var settings = Assert.IsType<SettingsViewModel>(main.Content);
        settings.Urls[0].Path = url;
        (settings.UserID, settings.Password) = (userID, Password);
        settings.PrimaryMenu.Items[0].TapCommand!.Execute(null);
        Assert.IsType<LoginViewModel>(main.Content);

        var waited = DateTime.Now;
        while (main.Content is not T && DateTime.Now - waited < TimeSpan.FromSeconds(30))
            await Task.Delay(50);
        var page = Assert.IsType<T>(main.Content);
        Assert.Equal([url], ViewModelBase.CurrentDatabase.URLs);
        return page;
    }

    [AvaloniaFact]
    public async Task SignsInAndHomeListsTheModulesTheUsersSecurityAllows()
    {
        var home = await SignIn<HomePageViewModel>($"127.0.0.1:{_port}", "ALPHA");

        Assert.Equal(ConnectionStatus.Logged_In, ViewModelBase.DataAccess.Status);
        var shown = home.Modules.Items.Where(x => x.IsVisible == true).Select(x => x.Title).ToArray();
        Assert.Contains("Assignments", shown);
        Assert.Contains("My HR", shown);
        Assert.DoesNotContain("Quotes", shown);
        Assert.Single(_window!.GetVisualDescendants().OfType<HomePageView>());
    }

    [AvaloniaFact]
    public async Task ABadAddressTakesTheConnectionFailurePath()
    {
        var settings = await SignIn<SettingsViewModel>($"127.0.0.1:{FreePort()}", "ALPHA");

        Assert.NotEqual(ConnectionStatus.Logged_In, ViewModelBase.DataAccess.Status);
        Assert.Contains("Connect: NoConnection", settings.Log);
    }
}
