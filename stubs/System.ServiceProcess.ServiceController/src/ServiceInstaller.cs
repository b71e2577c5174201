// Stand-in for System.ServiceProcess' installers: with no Windows service manager on these
// machines, a service can be neither registered nor removed.
using System.Collections;
using System.Configuration.Install;

namespace System.ServiceProcess;

public enum ServiceStartMode
{
    Boot = 0,
    System = 1,
    Automatic = 2,
    Manual = 3,
    Disabled = 4
}

public enum ServiceAccount
{
    LocalService = 0,
    NetworkService = 1,
    LocalSystem = 2,
    User = 3
}

public class ServiceInstaller : Installer
{
    public string ServiceName { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public string Description { get; set; } = "";

    public ServiceStartMode StartType { get; set; } = ServiceStartMode.Manual;

    /// <summary>
    /// This always throws, where the library would register the service with the service manager.
    /// </summary>
    public override void Install(IDictionary stateSaver) =>
        throw new PlatformNotSupportedException($"Cannot install {ServiceName}: there is no Windows service manager on this machine.");

    public override void Uninstall(IDictionary savedState) =>
        throw new PlatformNotSupportedException($"Cannot uninstall {ServiceName}: there is no Windows service manager on this machine.");
}

public class ServiceProcessInstaller : Installer
{
    public ServiceAccount Account { get; set; } = ServiceAccount.User;

    public string? Username { get; set; }

    public string? Password { get; set; }
}
