/*
 * Base Windows service that loads the server settings for its service name, asks the subclass for
 * an engine, configures it and runs it on a background thread. Stopping forwards to the engine and
 * then stops the main logger. Run and Halt call OnStart and OnStop directly, so the same path can
 * be driven without the service control manager.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Logging;
using PRSServer;
using System;
using System.Management;
using System.Threading;
using System.Linq;

using System.ServiceProcess;
using System.IO;
using System.Reflection;

namespace PRSServices;

public abstract class PRSService : ServiceBase
{

    private IEngine _engine;
    private string _servicename;
    private Thread _thread;
    protected abstract IEngine CreateEngine(ServerSettings settings);

    /// <summary>
    /// A blank name leads to a WMI lookup of the service that owns this process.
    /// </summary>
    public PRSService(string serviceName)
    {
        CanPauseAndContinue = false; /// only set to true if it needs to and is supported
        CanShutdown = true;
        if (string.IsNullOrWhiteSpace(serviceName))
            _servicename = GetServiceName();
        else
            _servicename = serviceName;
        ServiceName = _servicename;
    }

    /// <summary>
    /// Returns the cached name once one is set. Otherwise it queries Win32_Service for the entry
    /// whose ProcessId matches this process and stores that name, or "" when none matches, in which
    /// case the next call queries again.
    /// </summary>
    private string GetServiceName()
    {
        if (string.IsNullOrWhiteSpace(_servicename))
        {
            var pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            var results = new ManagementObjectSearcher("SELECT * FROM Win32_Service where ProcessId = " + pid.ToString())
                .Get().Cast<ManagementBaseObject>();
            _servicename = results is not null && results.Any() ?  (string)results.First()["Name"] : "";
            Logger.Send(LogType.Information, "", string.Format("Service Name is [{0}]", _servicename));
        }
        return _servicename;
    }

    /// <summary>
    /// Prefers the file in common app data. If that file is missing and one exists beside the entry
    /// executable, the old contents are copied over and the old file is deleted, a one-time move.
    /// The old file is opened with an empty section, not with section.
    /// </summary>
    public static LocalConfiguration<T> GetConfiguration<T>(string section = "")
        where T : ILocalConfigurationSettings, new()
    {
        var result = new LocalConfiguration<T>(CoreUtils.GetCommonAppData(), section);

        if (!File.Exists(result.GetFileName()))
        {
            var proc = new LocalConfiguration<T>(Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location), "");
            if (File.Exists(proc.GetFileName()))
            {
                var settings = proc.LoadAll();
               result.SaveAll(settings, false);
               File.Delete(proc.GetFileName());
            }
        }

        return result;
    }

    public static LocalConfiguration<ServerSettings> GetConfiguration(string section = "")
        => GetConfiguration<ServerSettings>(section);
    
    /// <summary>
    /// Setting the name before OnStart lets GetServiceName skip the WMI query, provided the name is
    /// not blank.
    /// </summary>
    public void Run(string servicename)
    {
        _servicename = servicename;
        OnStart([]);

    }   
    
    public void Halt()
    {
        OnStop();
    }

    protected virtual Server CreateServer(ServerSettings settings, string serviceName)
    {
        return settings.CreateServer(serviceName);
    }
    
    protected virtual ServerSettings? GetSettings(string serviceName)
    {
        ServerSettings? result = GetConfiguration(serviceName).Load(true);
        return result;
    }

    /// <summary>
    /// When no settings load, or the subclass returns no engine, OnStart returns without starting
    /// anything.
    /// </summary>
    protected override void OnStart(string[] args)
    {
        // Routes Logger output into MainLogger; a new subscription is added on each OnStart call.
        Logger.OnLog += MainLogger.Send;
        
        var servicename = GetServiceName();

        var settings = GetSettings(servicename);
        
        if (settings is not null)
        {
            var server = CreateServer(settings, servicename);
            
            _engine = CreateEngine(settings);

            if (_engine != null)
            {
                _engine.ServiceName = servicename;
                _engine.Version = CoreUtils.GetVersion();
                
                _engine.Configure(server);
                
                // Being a background thread, it does not keep the process alive once the service
                // stops.
                _thread = new Thread(() => _engine.Run())
                {
                    IsBackground = true
                };
                _thread.Start();
            }
        }
    }



    /// <summary>
    /// The engine is stopped before MainLogger.Stop, so the shutdown messages are sent while the
    /// logger still runs.
    /// </summary>
    protected override void OnStop()
    {
        Logger.Send(LogType.Information, "","Shutting down Service: " + _servicename);
        _engine?.Stop();
        Logger.Send(LogType.Information, "","Terminating Process..");

        MainLogger.Stop();

    }
}
