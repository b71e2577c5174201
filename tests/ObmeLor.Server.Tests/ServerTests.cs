using System.Data.SQLite;
using System.Net;
using ObmeLor.API;
using ObmeLor.Client.IPC;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.IPC;
using ObmeLor.Rpc;
using Xunit;

namespace ObmeLor.Server.Tests;

/// <summary>
/// One SQLite database in a temp folder, started through DbFactory as the server starts it. It has
/// no licence, so it is read-only and the server seeds no user: like an older database whose licence
/// has lapsed, its users are written into the file before the server starts.
/// </summary>
public sealed class DatabaseFixture
{
    public const string Password = "secret";

    public DatabaseFixture()
    {
        // Lower case: the module settings are kept beside the database under its lower-cased path.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"server-tests-{Guid.NewGuid():N}")).FullName;
        var file = Path.Combine(folder, "test.dbs");
        CoreUtils.RegisterClasses();
        DbFactory.Stores = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(),
            type => type is { IsClass: true, IsAbstract: false, IsGenericType: false } && type.GetInterfaces().Contains(typeof(IStore))).ToArray();

        // The provider lays out its tables, then the users go in as it stores them: Guids as text,
        // passwords in plain text as the credentials cache compares them.
        new SQLiteProviderFactory(file) { Types = DbFactory.Entities.Where(x => x.IsClass && !x.IsGenericType && x.IsSubclassOf(typeof(Entity))).ToArray() }.Start();
        using (var connection = new SQLiteConnection($"Data Source={file}"))
        {
            connection.Open();
            foreach (var (userID, description) in new[] { ("ADMIN", "Administrator"), ("ALPHA", "First"), ("BRAVO", "Second") })
            {
                using var command = new SQLiteCommand("INSERT INTO [User] ([ID], [UserID], [Password], [Description]) VALUES (@id, @userid, @password, @description)", connection);
                command.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                command.Parameters.AddWithValue("@userid", userID);
                command.Parameters.AddWithValue("@password", Password);
                command.Parameters.AddWithValue("@description", description);
                command.ExecuteNonQuery();
            }
            // BRAVO's password has expired, which counts only where an expiry time is set.
            new SQLiteCommand("UPDATE [User] SET [PasswordExpiration] = '2000-01-01 00:00:00' WHERE [UserID] = 'BRAVO'", connection).ExecuteNonQuery();
        }

        DbFactory.ProviderFactory = new SQLiteProviderFactory(file);
        DbFactory.RestPort = TestPorts.FreePort();
        DbFactory.RPCPort = TestPorts.FreePort();
        DbFactory.Start();
    }
}

/// <summary>
/// DbFactory and ClientFactory are static, so these tests share one database and run one at a time.
/// </summary>
public class ServerTests(DatabaseFixture database) : IClassFixture<DatabaseFixture>
{
    [Fact]
    public void RpcSocketServerAnswersInfoValidateQueryAndPushes()
    {
        var port = DbFactory.RPCPort;
        var transport = new RpcServerSocketTransport(port);
        using var server = new RpcServer<RpcServerSocketTransport>(transport);
        server.Start();
        ClientFactory.SetClientType(typeof(RpcClient<>), Platform.Wpf, "1.0", new RpcClientSocketTransport([$"127.0.0.1:{port}"]));
        var client = ClientFactory.CreateClient<User>();

        var info = client.Info();
        Assert.Equal(port, info.RPCPort);
        Assert.Equal(DbFactory.ID, info.DatabaseID);
        Assert.False(info.IsHTTPS);

        Assert.Equal(ValidationStatus.INVALID, ClientFactory.Validate("ADMIN", "wrong"));
        UserStore.PasswordExpirationTime = TimeSpan.FromDays(30);
        Assert.Equal(ValidationStatus.PASSWORD_EXPIRED, ClientFactory.Validate("BRAVO", DatabaseFixture.Password));
        UserStore.PasswordExpirationTime = TimeSpan.Zero;

        // No session was signed in, so the query handler refuses before it reaches the database.
        var refused = Assert.IsType<RpcException>(Assert.ThrowsAny<Exception>(() => client.Query(null, null, null, null)));
        Assert.Equal(RpcError.UserNotFound, refused.Error);

        Assert.Equal(ValidationStatus.VALID, ClientFactory.Validate("ADMIN", DatabaseFixture.Password));
        Assert.NotEqual(Guid.Empty, ClientFactory.SessionID);
        AssertQueryFiltersAndSorts(client);

        var pushed = new TaskCompletionSource<User>();
        ClientFactory.PushHandlers.AddHandler<User>(pushed.SetResult);
        transport.PushToAll(new User { UserID = "PUSHED" });
        Assert.True(pushed.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("PUSHED", pushed.Task.Result.UserID);
    }

    [Fact]
    public void RestListenerAnswersInfoPingAndQuery()
    {
        var port = DbFactory.RestPort;
        RestListener.Init((ushort)port, null);
        RestListener.Start();
        try
        {
            ClientFactory.SetClientType(typeof(RestClient<>), Platform.Wpf, "1.0", $"127.0.0.1:{port}");
            ClientFactory.InvalidateUser();
            var client = ClientFactory.CreateClient<User>();

            Assert.Equal(port, client.Info().RestPort);
            Assert.True(client.Ping());
            var refused = Assert.IsType<RemoteException>(Assert.ThrowsAny<Exception>(() => client.Query(null, null, null, null)));
            Assert.Equal(StatusCode.InvalidUser, refused.Status);
            Assert.Throws<RemoteException>(() => client.Load(null, null, null));
            Assert.Throws<RemoteException>(() => client.QueryMultiple(new() { ["users"] = new QueryDef<User>() }));

            Assert.Equal(ValidationStatus.VALID, ClientFactory.Validate("ALPHA", DatabaseFixture.Password));
            Assert.NotEqual(Guid.Empty, ClientFactory.SessionID);
            AssertQueryFiltersAndSorts(client);

            // Unknown endpoints and entities are not found; other methods are not allowed.
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            Assert.Equal(HttpStatusCode.NotFound, http.GetAsync("/nothing").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, http.PostAsync("/ListNothing", new StringContent("{}")).Result.StatusCode);
            var put = http.PutAsync("/info", new StringContent("")).Result;
            Assert.Equal(HttpStatusCode.MethodNotAllowed, put.StatusCode);
            Assert.Equal(["GET", "POST", "HEAD"], put.Content.Headers.Allow);
        }
        finally
        {
            RestListener.Stop();
        }
    }

    private static void AssertQueryFiltersAndSorts(IClient<User> client)
    {
        var table = client.Query(Filter<User>.Where(x => x.UserID).IsNotEqualTo("ADMIN"),
            Columns.None<User>().Add(x => x.UserID).Add(x => x.Description),
            new SortOrder<User>(x => x.UserID, SortDirection.Descending));
        Assert.Equal([("BRAVO", "Second"), ("ALPHA", "First")],
            table.Rows.Select(row => (row.Get<User, string>(x => x.UserID), row.Get<User, string?>(x => x.Description))));
    }

    [Fact]
    public void RpcPipeTransportAnswersPing()
    {
        var name = $"server-tests-{Guid.NewGuid():N}";
        using var server = new RpcServer<RpcServerPipeTransport>(new RpcServerPipeTransport(name));
        server.Start();
        ClientFactory.SetClientType(typeof(RpcClient<>), Platform.Wpf, "1.0", new RpcClientPipeTransport(name));

        Assert.True(ClientFactory.CreateClient<User>().Ping());
    }

    /// <summary>
    /// An engine's connection: with no bypass set its queries are refused; SetBypass signs it in as
    /// the bypass user, and again on a new connection, as Engine.CheckConnection does after a drop.
    /// </summary>
    [Fact]
    public void BypassSignsTheRpcPipeClientIn()
    {
        var name = $"server-tests-{Guid.NewGuid():N}";
        using var server = new RpcServer<RpcServerPipeTransport>(new RpcServerPipeTransport(name));
        server.Start();
        foreach (var bypass in new[] { false, true, true })
        {
            ClientFactory.SetClientType(typeof(RpcClient<>), Platform.Server, "1.0", new RpcClientPipeTransport(name));
            var client = ClientFactory.CreateClient<User>();
            if (!bypass)
            {
                var refused = Assert.IsType<RpcException>(Assert.ThrowsAny<Exception>(() => client.Query(null, null, null, null)));
                Assert.Equal(RpcError.UserNotFound, refused.Error);
                continue;
            }
            ClientFactory.SetBypass();
            Assert.Equal(CoreUtils.FullGuid, ClientFactory.UserGuid);
            AssertQueryFiltersAndSorts(client);
        }
        ClientFactory.UnsetBypass();
        ClientFactory.UnsetBypass();
    }

    [Fact]
    public void IPCServerAnswersInfo()
    {
        var name = $"server-tests-{Guid.NewGuid():N}";
        using var server = new IPCServer(name);
        server.Start();
        ClientFactory.SetClientType(typeof(IPCClient<>), Platform.Wpf, "1.0", name);

        Assert.Equal(DbFactory.RPCPort, ClientFactory.CreateClient<User>().Info().RPCPort);
    }

    [Fact]
    public void IPCClientLoadWithNoSessionIsRefused()
    {
        var name = $"server-tests-{Guid.NewGuid():N}";
        using var server = new IPCServer(name);
        server.Start();
        ClientFactory.SetClientType(typeof(IPCClient<>), Platform.Wpf, "1.0", name);
        ClientFactory.InvalidateUser();

        // The refusal reaches the caller, not an empty result that reads as no matching rows.
        Assert.Throws<IPCException>(() => ClientFactory.CreateClient<User>().Load());
    }

    [Fact]
    public void SessionsExpireAndWaitForTheirSecondFactor()
    {
        var user = new User { ID = Guid.NewGuid(), UserID = "SESSION" };
        var live = CredentialsCache.NewSession(user);
        Assert.Equal(user.ID, CredentialsCache.Validate(live, out var userID));
        Assert.Equal("SESSION", userID);

        var expired = CredentialsCache.NewSession(user, true, DateTime.Now.AddMinutes(-1));
        Assert.Equal(Guid.Empty, CredentialsCache.Validate(expired, out _));
        Assert.False(CredentialsCache.SessionExists(expired));

        // A session opened for a second factor is refused until its code has been checked.
        var pending = CredentialsCache.NewSession(user, false);
        Assert.Equal(Guid.Empty, CredentialsCache.Validate(pending, out _));
        Assert.False(CredentialsCache.ValidateCode(pending, "000000"));
        Assert.Equal(Guid.Empty, CredentialsCache.Validate(pending, out _));
    }
}
