using System.Data.SQLite;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.Rpc;
using PRS.Avalonia;
using PRS.Avalonia.Modules;
using PRS.Avalonia.Modules.MyHR;
using Selnoto.Classes;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(PRS.Avalonia.Modules.Tests.ServerFixture))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRS.Avalonia.Modules.Tests;

/// <summary>
/// One server for the assembly (DbFactory and ClientFactory are static): a SQLite database with no
/// licence, so read-only, with its user, that user's employee and one assignment for today written
/// into the file before the server starts; the client signs in to its socket RPC port as the app does.
/// </summary>
public sealed class ServerFixture
{
    public const string Password = "secret";
    public static readonly Guid EmployeeID = Guid.NewGuid();
    private static readonly Lazy<bool> Started = new(Start);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static void EnsureSignedIn() => _ = Started.Value;

    private static bool Start()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"avmodules-{Guid.NewGuid():N}")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        var file = Path.Combine(folder, "test.dbs");
        DbFactory.Stores = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(),
            type => type is { IsClass: true, IsAbstract: false, IsGenericType: false } && type.GetInterfaces().Contains(typeof(IStore))).ToArray();
        new SQLiteProviderFactory(file) { Types = DbFactory.Entities.Where(x => x.IsClass && !x.IsGenericType && x.IsSubclassOf(typeof(Entity))).ToArray() }.Start();
        using (var connection = new SQLiteConnection($"Data Source={file}"))
        {
            connection.Open();
            var userID = Guid.NewGuid().ToString();
            Execute(connection, "INSERT INTO [User] ([ID], [UserID], [Password]) VALUES (@p0, @p1, @p2)", userID, "ALPHA", Password);
            Execute(connection, "INSERT INTO [Employee] ([ID], [Code], [Name], [User.ID]) VALUES (@p0, @p1, @p2, @p3)", EmployeeID.ToString(), "E1", "First Employee", userID);
            Execute(connection, "INSERT INTO [Assignment] ([ID], [Number], [Title], [Date], [Employee.ID]) VALUES (@p0, @p1, @p2, @p3, @p4)",
                Guid.NewGuid().ToString(), 1, "Site visit", DateTime.Today, EmployeeID.ToString());
        }

        DbFactory.ProviderFactory = new SQLiteProviderFactory(file);
        DbFactory.RPCPort = FreePort();
        DbFactory.Start();
        var server = new RpcServer<RpcServerSocketTransport>(new RpcServerSocketTransport(DbFactory.RPCPort));
        server.Start();

        ViewModelBase.DataAccess.Connect([$"127.0.0.1:{DbFactory.RPCPort}"]);
        Assert.Equal(ValidationStatus.VALID, ViewModelBase.DataAccess.Validate("ALPHA", Password));
        return true;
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
}

/// <summary>
/// Each module's view model, opened as Home opens it, loads what the server holds for the signed-in
/// employee: the seeded assignment, and empty lists where the database holds nothing.
/// </summary>
public class ModulesTests
{
    public ModulesTests() => ServerFixture.EnsureSignedIn();

    private static async Task<T> Open<T>(Action<T>? configure = null) where T : ViewModelBase, new()
    {
        var model = new T();
        configure?.Invoke(model);
        await model.Activate();
        var waited = DateTime.Now;
        while (!model.DataReady && DateTime.Now - waited < TimeSpan.FromSeconds(20))
            await Task.Delay(50);
        Assert.True(model.DataReady);
        return model;
    }

    [AvaloniaFact]
    public async Task FieldWorkModulesListTheEmployeesAssignmentsAndTasks()
    {
        var assignments = await Open<AssignmentsViewModel>();
        Assert.Equal(["Site visit"], assignments.Model.Items.Select(x => x.Title));
        Assert.Equal(ServerFixture.EmployeeID, assignments.Model.Items[0].EmployeeID);

        var tasks = await Open<MyTasksViewModel>(x => x.Model = ViewModelBase.Repositories.TaskModel());
        Assert.Empty(tasks.Model.Items);
        Assert.Empty((await Open<ProjectPlannerViewModel>()).Model.Items);
    }

    [AvaloniaFact]
    public async Task HRModulesListNoLeaveOrForms()
    {
        var leave = await Open<MyHRLeaveRequestsViewModel>();
        Assert.Empty(leave.Model.Items);
        Assert.Empty(leave.Forms.Items);
    }

    [AvaloniaFact]
    public async Task EquipmentAndFormsModulesListEmptyDatabases()
    {
        Assert.Empty((await Open<EquipmentListViewModel>()).Equipment.Items);
        var forms = await Open<FormsViewModel>();
        Assert.Empty(forms.Forms.Items);
        Assert.Empty(forms.Kanbans.Items);
    }
}
