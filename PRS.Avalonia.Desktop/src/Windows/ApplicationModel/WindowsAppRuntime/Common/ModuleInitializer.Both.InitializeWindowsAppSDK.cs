/*
 * Loads the Windows App SDK runtime from a module initializer, before any other code in this
 * assembly runs.
 */
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common;

using System.Runtime.CompilerServices;

internal class AutoInitialize
{
    [ModuleInitializer]
    internal static void InitializeWindowsAppSDK()
    {
        Microsoft.Windows.ApplicationModel.DynamicDependency.BootstrapCS.AutoInitialize.AccessWindowsAppSDK();
    }
}
