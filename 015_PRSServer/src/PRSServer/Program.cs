using System.ServiceProcess;

using ObmeLor.Logging;

using PRSServices;

namespace PRSServer;

public static class Program
{
    /// <summary>
    /// "/service=KEY" runs that configured server's engine in this process: its log files go to
    /// the engine's folder and its log lines to the pipe named KEY that the server console reads.
    /// Without it the WPF configuration window opens, which comes with the WPF build.
    /// </summary>
    public static void Main(string[] args)
    {
        var key = args.FirstOrDefault(x => x.StartsWith("/service="))?["/service=".Length..];
        if (string.IsNullOrWhiteSpace(key))
            return;

        MainLogger.AddLogger(new LogFileLogger(Engine<DatabaseServerProperties>.GetPath(key), true));
        MainLogger.AddLogger(new NamedPipeLogger(key));
        ServiceBase.Run(new PRSServerService(key));
    }
}
