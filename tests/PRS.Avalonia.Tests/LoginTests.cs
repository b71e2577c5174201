using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BRIVOTO.Avalonia.Settings;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Avalonia.Platform.Desktop;
using ObmeLor.Core;
using PRS.Avalonia.Login;
using PRS.Avalonia.Modules;
using Selnoto.Classes.SecurityDescriptors;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(PRS.Avalonia.Tests.LoginTests))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRS.Avalonia.Tests;

/// <summary>
/// The client's start as Program.Main makes it, signing in to a server started here: a SQLite
/// database with no licence (read-only, no ADMIN), whose one user, that user's refusal of the
/// Quotes module, one task of a red priority and one product held in two bays are written into the
/// file before the server starts.
/// </summary>
public class LoginTests
{
    private const string Password = "secret";
    internal static int _port;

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

    private static int StartServer() =>
        TestServer.Start(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "test.dbs"), connection =>
        {
            var userID = Guid.NewGuid().ToString();
            TestServer.Execute(connection, "INSERT INTO [User] ([ID], [UserID], [Password]) VALUES (@p0, @p1, @p2)", userID, "ALPHA", Password);
            TestServer.Execute(connection, "INSERT INTO [UserSecurityToken] ([ID], [User.ID], [Descriptor], [Enabled]) VALUES (@p0, @p1, @p2, @p3)",
                Guid.NewGuid().ToString(), userID, new ViewMobileQuotingModule().Code, false);
            var priorityID = Guid.NewGuid().ToString();
            TestServer.Execute(connection, "INSERT INTO [KanbanPriority] ([ID], [Code], [Description], [Colour]) VALUES (@p0, @p1, @p2, @p3)", priorityID, "HIGH", "High", "#FFFF0000");
            TestServer.Execute(connection, "INSERT INTO [Kanban] ([ID], [Number], [Title], [Priority.ID]) VALUES (@p0, @p1, @p2, @p3)", Guid.NewGuid().ToString(), 1, "Urgent", priorityID);
            // Five brackets received into bay L1 and three into L2.
            TestServer.Execute(connection, "INSERT INTO [Product] ([ID], [Code], [Name]) VALUES (@p0, @p1, @p2)", ProductID.ToString(), "P1", "Bracket");
            foreach (var (code, units) in new[] { ("L1", 5), ("L2", 3) })
            {
                var locationID = Guid.NewGuid().ToString();
                TestServer.Execute(connection, "INSERT INTO [StockLocation] ([ID], [Code], [Description], [Active]) VALUES (@p0, @p1, @p2, @p3)", locationID, code, "Bay " + code, 1);
                TestServer.Execute(connection, "INSERT INTO [StockMovement] ([ID], [Product.ID], [Location.ID], [Received], [Issued], [Date], [Type], [Dimensions.Value], [Dimensions.Quantity]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                    Guid.NewGuid().ToString(), ProductID.ToString(), locationID, units, 0, DateTime.Today, "Receive", 1, 1);
            }
        });

    internal static readonly Guid ProductID = Guid.NewGuid();

    private static MainWindow? _window;

    /// <summary>
    /// The profile is entered in the Settings page and saved, which starts the login page as the
    /// app does; returns the page the login goes on to.
    /// </summary>
    internal static async Task<T> SignIn<T>(string url, string userID) where T : ViewModelBase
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
        var settings = await SignIn<SettingsViewModel>($"127.0.0.1:{TestPorts.FreePort()}", "ALPHA");

        Assert.NotEqual(ConnectionStatus.Logged_In, ViewModelBase.DataAccess.Status);
        Assert.Contains("Connect: NoConnection", settings.Log);
    }
}
