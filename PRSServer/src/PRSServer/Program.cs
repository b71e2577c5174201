using System.Runtime.CompilerServices;
using System.ServiceProcess;

using ObmeLor.Logging;

using PRSServices;

namespace PRSServer;

public static class Program
{
    /// <summary>
    /// "/service=KEY" runs that configured server's engine in this process: its log files go to
    /// the engine's folder and its log lines to the pipe named KEY that the server console reads.
    /// Without it the WPF configuration window opens (Windows only).
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var key = args.FirstOrDefault(x => x.StartsWith("/service="))?["/service=".Length..];
        if (string.IsNullOrWhiteSpace(key))
        {
            OpenConfiguration();
            return;
        }

        MainLogger.AddLogger(new LogFileLogger(Engine<DatabaseServerProperties>.GetPath(key), true));
        MainLogger.AddLogger(new NamedPipeLogger(key));
        ServiceBase.Run(new PRSServerService(key));
    }

    /// <summary>
    /// Kept out of Main so that the service path never loads a WPF type.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OpenConfiguration()
    {
        var app = new System.Windows.Application();
        app.Run(new Configuration());
    }
}
