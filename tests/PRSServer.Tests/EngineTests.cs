using System.Net;
using System.Net.Sockets;
using ObmeLor.Core;
using ObmeLor.Rpc;
using PRSServer;
using PRSServices;
using Selnoto.Classes;
using Selnoto.TaskScheduler.Shared;
using Xunit;

// DbFactory, ClientFactory and the class registry are static: the engines run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRSServer.Tests;

public class EngineTests
{
    internal static Server CreateServer(string key, ServerType type, ServerProperties properties) =>
        new ServerSettings { Type = type, Properties = Serialization.Serialize(properties) }.CreateServer(key);

    /// <summary>
    /// The Database engine, configured from its settings as the service does, creates its SQLite
    /// file, answers Info over socket RPC and REST with its ports, and its engine-manager pipe
    /// answers the server console with the ports and the log folder.
    /// </summary>
    [Fact]
    public void DatabaseEngineAnswersInfo()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"prsserver-tests-{Guid.NewGuid():N}")).FullName;
        var properties = new DatabaseServerProperties { FileName = Path.Combine(folder, "prs.dbs"), Port = TestPorts.FreePort(), RPCPort = TestPorts.FreePort() };
        var key = $"dbtest{Guid.NewGuid():N}";
        var engine = new DatabaseEngine();
        engine.Configure(CreateServer(key, ServerType.Database, properties));
        engine.Run();
        try
        {
            Assert.True(File.Exists(properties.FileName));

            var transport = new RpcClientSocketTransport([$"127.0.0.1:{properties.RPCPort}"]);
            Assert.True(transport.Connect());
            var info = transport.Info();
            Assert.Equal(properties.RPCPort, info!.RPCPort);
            Assert.Equal(properties.Port, info.RestPort);
            transport.Disconnect();

            using var http = new HttpClient();
            var rest = http.GetStringAsync($"http://127.0.0.1:{properties.Port}/info").Result;
            Assert.Contains($"\"RPCPort\":{properties.RPCPort}", rest);

            var manager = new RpcClientPipeTransport(key + "M");
            var ports = manager.Send<PortStatusCommand, PortStatusParameters, PortStatusResult>(new PortStatusParameters()).Ports;
            Assert.Equal([(properties.Port, PortType.Web), (properties.RPCPort, PortType.RPC)], ports.Select(x => (x.Port, x.Type)));
            Assert.Equal(engine.AppDataFolder, manager.Send<LogFolderCommand, LogFolderParameters, LogFolderResult>(new LogFolderParameters()).Folder);
        }
        finally
        {
            engine.Stop();
        }
    }

    /// <summary>A UDP probe on port 8888 is answered with the configured name and addresses.</summary>
    [Fact]
    public void AutoDiscoveryEngineAnswersProbe()
    {
        var engine = new AutoDiscoveryEngine();
        engine.Configure(CreateServer($"discovery{Guid.NewGuid():N}", ServerType.AutoDiscovery,
            new AutoDiscoveryServerProperties { DisplayName = "Test Server", ServerURLs = "127.0.0.1:8000;127.0.0.1:8001" }));
        new Thread(engine.Run) { IsBackground = true }.Start();

        using var client = new UdpClient();
        client.Client.ReceiveTimeout = 1000;
        var endpoint = new IPEndPoint(IPAddress.Any, 0);
        byte[]? reply = null;
        // The engine binds its socket once its thread runs: probe until it answers.
        for (var i = 0; i < 20 && reply == null; i++)
        {
            client.Send([1], 1, new IPEndPoint(IPAddress.Loopback, 8888));
            try { reply = client.Receive(ref endpoint); }
            catch (SocketException) { }
        }

        var settings = Serialization.Deserialize<AutoDiscoverySettings>(System.Text.Encoding.ASCII.GetString(reply!))!;
        Assert.Equal("Test Server", settings.Name);
        Assert.Equal(["127.0.0.1:8000", "127.0.0.1:8001"], settings.URLs);
    }

    /// <summary>
    /// The schedule's plugin for ScheduledScript compiles the script and runs Module.Execute once
    /// the schedule is due; a script that does not compile is not run.
    /// </summary>
    [Fact]
    public void ScheduledScriptPluginRunsScript()
    {
        CoreUtils.RegisterClasses(typeof(ScheduledScript).Assembly);
        var plugin = SchedulePluginFactory.GetPlugin(typeof(ScheduledScript).EntityName());
        Assert.IsType<ScheduledScriptPlugin>(plugin);

        var file = Path.Combine(Path.GetTempPath(), $"prsserver-script-{Guid.NewGuid():N}.txt");
        var script = new ScheduledScript
        {
            Script = $$"""
                public class Module
                {
                    public bool Execute()
                    {
                        System.IO.File.WriteAllText(@"{{file}}", "ran");
                        return false;
                    }
                }
                """
        };
        var schedule = new Schedule { DueDate = DateTime.Now.AddDays(-1) };

        Assert.True(plugin.Execute(schedule, script));
        Assert.Equal("ran", File.ReadAllText(file));

        Assert.False(plugin.Execute(schedule, new ScheduledScript { Script = "public class Module { not code }" }));
    }
}
