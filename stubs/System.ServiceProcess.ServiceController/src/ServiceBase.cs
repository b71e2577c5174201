// Stand-in for System.ServiceProcess.ServiceBase (the Windows service manager is a host these
// machines lack): Run starts the service in this process and stops it on Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

public class ServiceBase
{
    public string ServiceName { get; set; } = "";

    public bool CanPauseAndContinue { get; set; }

    public bool CanShutdown { get; set; }

    protected virtual void OnStart(string[] args)
    {
    }

    protected virtual void OnStop()
    {
    }

    /// <summary>
    /// Calls OnStart, waits for Ctrl+C or SIGTERM, then calls OnStop and returns.
    /// </summary>
    public static void Run(ServiceBase service)
    {
        using var stop = new ManualResetEventSlim();
        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            stop.Set();
        }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        service.OnStart([]);
        stop.Wait();
        service.OnStop();
    }
}
