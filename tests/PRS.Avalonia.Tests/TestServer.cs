using System.Data.SQLite;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.Rpc;

namespace PRS.Avalonia.Tests;

/// <summary>
/// The server the Avalonia client's tests sign in to (compiled into both Avalonia test projects):
/// a SQLite database with no licence, so read-only and with no ADMIN, whose rows are written into
/// the file outside the program before the database and its socket RPC listener start.
/// </summary>
public static class TestServer
{
    /// <summary>
    /// Creates the file's tables, lets seed write its rows, then starts the server on a free port and
    /// returns that port.
    /// </summary>
    public static int Start(string file, Action<SQLiteConnection> seed)
    {
        CoreUtils.RegisterClasses();
        Selnoto.Classes.SelnotoUtils.RegisterClasses();
        DbFactory.Stores = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(),
            type => type is { IsClass: true, IsAbstract: false, IsGenericType: false } && type.GetInterfaces().Contains(typeof(IStore))).ToArray();
        new SQLiteProviderFactory(file) { Types = DbFactory.Entities.Where(x => x.IsClass && !x.IsGenericType && x.IsSubclassOf(typeof(Entity))).ToArray() }.Start();
        using (var connection = new SQLiteConnection($"Data Source={file}"))
        {
            connection.Open();
            seed(connection);
        }

        DbFactory.ProviderFactory = new SQLiteProviderFactory(file);
        DbFactory.RPCPort = TestPorts.FreePort();
        DbFactory.Start();
        new RpcServer<RpcServerSocketTransport>(new RpcServerSocketTransport(DbFactory.RPCPort)).Start();
        return DbFactory.RPCPort;
    }

    public static void Execute(SQLiteConnection connection, string sql, params object[] values)
    {
        using var command = new SQLiteCommand(sql, connection);
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue($"@p{i}", values[i]);
        command.ExecuteNonQuery();
    }
}
