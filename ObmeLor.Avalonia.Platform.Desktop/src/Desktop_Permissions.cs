/*
 * Answers permission queries with fixed values: camera, storage read and storage write are
 * granted, while phone and any other permission are refused.
 */
using System.Threading.Tasks;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform.Desktop;

public class Desktop_Permissions: IPermissions
{
    public Logger? Logger { get; set; }
    
    public Task<bool> IsPermitted(Permission permission)
    {
        return Task.FromResult(permission switch
        {
            Permission.Camera => true,
            Permission.StorageRead => true,
            Permission.StorageWrite => true,
            Permission.Phone => false,
            _ => false
        });
    }
}
