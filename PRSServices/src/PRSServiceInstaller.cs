/*
 * Static helpers that query, install, uninstall, start and stop a Windows service by name.
 * Installs and uninstalls run the installers in Assembly through AssemblyInstaller, with
 * parameters in the form PRSInstaller reads. Each action checks IsInstalled first, so installing
 * an existing service or stopping a missing one does nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace PRSServices;

public class PRSServiceInstaller
{

    /// <summary>
    /// Assembly whose installers are run; it must be set before InstallService or UninstallService
    /// is called.
    /// </summary>
    public static Assembly Assembly { get; set; }

    /// <summary>
    /// Exact, case-sensitive comparison against the installed service names.
    /// </summary>
    public static bool IsInstalled(string serviceName)
    {
        return ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
    }

    public static bool IsRunning(string serviceName)
    {
        using (var sc = new ServiceController(serviceName))
        {
            if (!IsInstalled(serviceName))
                return false;
            return sc.Status == ServiceControllerStatus.Running;
        }
    }

    /// <summary>
    /// Username and password are passed only when a username is given; without them, PRSInstaller
    /// installs the service as LocalSystem.
    /// </summary>
    private static AssemblyInstaller GetInstaller(string serviceName, string description, string displayName, string username, string password)
    {
        List<string> parameters = new List<string>
        {
            "/name=" + serviceName,
            "/description=" + description,
            "/displayName=" + displayName
        };
        if (!string.IsNullOrWhiteSpace(username))
        {
            parameters.Add("/username=" + username);
            parameters.Add("/password=" + password);
        }
        return new AssemblyInstaller(Assembly, parameters.ToArray())
        {
            UseNewContext = true
        };
    }

    private static AssemblyInstaller GetUninstaller(string serviceName)
    {
        return new AssemblyInstaller(Assembly, new string[]
        {
            "/name=" + serviceName
        })
        {
            UseNewContext = true
        };
    }

    public static void InstallService(string serviceName, string description, string displayName, string username, string password)
    {
        if (IsInstalled(serviceName))
            return;

        using (AssemblyInstaller installer = GetInstaller(serviceName, description, displayName, username, password))
        {
            System.Collections.IDictionary state = new Hashtable();
            try
            {
                // Commit runs only if Install succeeds, using the same state dictionary; any
                // exception reaches the caller.
                installer.Install(state);
                installer.Commit(state);
            }
            catch
            {
                throw;
            }
        }
    }

    public static void UninstallService(string serviceName)
    {
        if (!IsInstalled(serviceName))
            return;
        using (AssemblyInstaller installer = GetUninstaller(serviceName))
        {
            System.Collections.IDictionary state = new Hashtable();
            installer.Uninstall(state);
        }
    }

    /// <summary>
    /// Applies new settings by uninstalling, then installing, because InstallService on its own
    /// skips a service that already exists.
    /// </summary>
    public static void ChangeService(string serviceName, string description, string displayName, string username, string password)
    {
        if (IsInstalled(serviceName))
            UninstallService(serviceName);
        InstallService(serviceName, description, displayName, username, password);
    }

    public static void StartService(string serviceName)
    {
        if (!IsInstalled(serviceName))
            return;

        using (var sc = new ServiceController(serviceName))
            if (sc.Status != ServiceControllerStatus.Running)
            {
                sc.Start();
                // Waits up to 10 seconds; if the service is not running by then, WaitForStatus
                // throws a System.ServiceProcess.TimeoutException.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            }
    }

    public static void StopService(string serviceName)
    {
        if (!IsInstalled(serviceName))
            return;

        using (var sc = new ServiceController(serviceName))
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                // Waits up to 10 seconds for Stopped; a timeout throws, as in StartService.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
            }
    }
}
