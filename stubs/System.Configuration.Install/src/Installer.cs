// Stand-in for System.Configuration.Install (not in .NET): an installer runs its before-steps,
// then its child installers, all sharing one context of "/name=value" parameters.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;

namespace System.Configuration.Install;

public class InstallContext
{
    public StringDictionary Parameters { get; } = new();

    public InstallContext(IEnumerable<string> commandLine)
    {
        foreach (var argument in commandLine)
        {
            var split = argument.IndexOf('=');
            // Keys keep any leading '/' or '-', which the library's InstallContext strips from
            // each argument.
            if (split > 0)
                Parameters[argument[..split]] = argument[(split + 1)..];
        }
    }
}

public class InstallerCollection : Collection<Installer>
{
}

public class Installer
{
    public InstallerCollection Installers { get; } = new();

    public InstallContext Context { get; set; } = new([]);

    protected virtual void OnBeforeInstall(IDictionary savedState)
    {
    }

    protected virtual void OnBeforeUninstall(IDictionary savedState)
    {
    }

    public virtual void Install(IDictionary stateSaver)
    {
        OnBeforeInstall(stateSaver);
        foreach (var installer in Installers)
        {
            installer.Context = Context;
            installer.Install(stateSaver);
        }
    }

    public virtual void Commit(IDictionary savedState)
    {
        foreach (var installer in Installers)
            installer.Commit(savedState);
    }

    public virtual void Uninstall(IDictionary savedState)
    {
        OnBeforeUninstall(savedState);
        foreach (var installer in Installers)
        {
            installer.Context = Context;
            installer.Uninstall(savedState);
        }
    }
}

/// <summary>
/// Runs every [RunInstaller(true)] installer of the assembly, with "assemblypath" set to the
/// assembly's file.
/// </summary>
public class AssemblyInstaller : Installer, IDisposable
{
    public bool UseNewContext { get; set; }

    public AssemblyInstaller(Assembly assembly, string[] commandLine)
    {
        Context = new InstallContext(commandLine);
        Context.Parameters["assemblypath"] = assembly.Location;
        foreach (var type in assembly.GetTypes())
            if (typeof(Installer).IsAssignableFrom(type) && !type.IsAbstract
                && type.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true)
                Installers.Add((Installer)Activator.CreateInstance(type)!);
    }

    public void Dispose()
    {
    }
}
