// Stand-in for System.ServiceProcess.ServiceController: there is no Windows service manager on
// these machines, so no service is installed and none can be controlled.
namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7
}

public class ServiceController : IDisposable
{
    public string ServiceName { get; }

    public ServiceController(string name)
    {
        ServiceName = name;
    }

    public static ServiceController[] GetServices() => [];

    public ServiceControllerStatus Status => throw NotFound();

    public string DisplayName => throw NotFound();

    public void Refresh() => throw NotFound();

    public void Start() => throw NotFound();

    public void Stop() => throw NotFound();

    public void Continue() => throw NotFound();

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout) => throw NotFound();

    private InvalidOperationException NotFound() =>
        new($"Service {ServiceName} was not found: there is no Windows service manager on this machine.");

    public void Dispose()
    {
    }
}
