using ObmeLor.Rpc;

using PRSServer;

namespace PRSServices;

public abstract partial class Engine<TProperties>
{
    /// <summary>
    /// Takes the server's properties and its folder under GetPath, then opens the engine-manager
    /// pipe, named after the server key with "M" appended, which answers port status and log
    /// folder requests.
    /// </summary>
    public virtual void Configure(Server server)
    {
        Properties = (TProperties)server.Properties;
        AppDataFolder = GetPath(server.Key);

        _enginemanager = new RpcServerPipeTransport(server.Key + "M");
        _enginemanager.AddHandler(new PortStatusHandler(this));
        _enginemanager.AddHandler(new LogFolderHandler(this));
        _enginemanager.Start();
    }
}
