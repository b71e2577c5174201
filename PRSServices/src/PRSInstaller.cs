/*
 * Windows service installer run through AssemblyInstaller with /name, /displayName, /description
 * and optional /username and /password parameters. Before install it sets the service and account
 * details, and it rewrites the registered command line so the executable is launched with its
 * service name.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using System.Configuration.Install;

namespace PRSServices;

public class PRSInstaller : Installer
{
    private ServiceProcessInstaller _proc;
    private ServiceInstaller _svc;

    public PRSInstaller()
    {
        _proc = new ServiceProcessInstaller();
        _svc = new ServiceInstaller() {StartType = ServiceStartMode.Automatic};
        Installers.Add(_svc);
        Installers.Add(_proc);
    }

    /// <summary>
    /// With no username, the service runs as LocalSystem; otherwise it runs as that user, with the
    /// given password or an empty one.
    /// </summary>
    protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
    {
        var username = Context.Parameters["/username"];
        if (string.IsNullOrWhiteSpace(username)) //USerName is empty
        {
            _proc.Account = ServiceAccount.LocalSystem;
            _proc.Username = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        }
        else
        {
            _proc.Account = ServiceAccount.User;
            _proc.Username = username;
            _proc.Password = Context.Parameters["/password"] ?? "";

        }

        _svc.ServiceName = Context.Parameters["/name"];
        _svc.DisplayName = Context.Parameters["/displayName"];
        _svc.Description = Context.Parameters["/description"];
        // Registers the executable path, quoted and with an .exe extension, followed by
        // /service=<name>; for example, C:\App\App.dll with name Svc becomes "C:\App\App.exe"
        // /service=Svc.
        Context.Parameters["assemblypath"] = "\"" + System.IO.Path.ChangeExtension(Context.Parameters["assemblypath"], "exe") + "\" /service=" + _svc.ServiceName;
        base.OnBeforeInstall(savedState);
    }

    /// <summary>
    /// Uninstall needs only the name; the path is rewritten the same way as on install.
    /// </summary>
    protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
    {
        _svc.ServiceName = Context.Parameters["/name"];
        Context.Parameters["assemblypath"] = "\"" + System.IO.Path.ChangeExtension(Context.Parameters["assemblypath"], "exe") + "\" /service=" + _svc.ServiceName;
        base.OnBeforeUninstall(savedState);
    }
}
