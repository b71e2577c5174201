/*
 * Declares the permission-check service and a fallback that denies every permission; OpenSettings
 * does nothing unless an implementation overrides it.
 */
using System.Threading.Tasks;
using ObmeLor.Core;
using ObmeLor.Mobile;
using PropertyChanged;

namespace ObmeLor.Avalonia.Platform;

public interface IPermissions : ILoggable
{
    Task<bool> IsPermitted(Permission permission);
    void OpenSettings()
    {
    }
}

[AddINotifyPropertyChangedInterface]
public class DefaultPermissions : IPermissions
{
    [SuppressPropertyChangedWarnings] public Logger Logger { get; set; }

    public Task<bool> IsPermitted(Permission permission) => Task.FromResult(false);
}
