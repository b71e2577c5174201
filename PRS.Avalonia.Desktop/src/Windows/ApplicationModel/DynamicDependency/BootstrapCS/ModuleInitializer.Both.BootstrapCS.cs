/*
 * Asks the Windows App SDK bootstrapper for a runtime that matches the major.minor release in the
 * first argument and is at least the version packed in Version.UInt64, and exits the process with
 * the returned HRESULT if none loads.
 */
namespace Microsoft.Windows.ApplicationModel.DynamicDependency.BootstrapCS;

using Microsoft.WindowsAppSDK.Runtime;
using Microsoft.WindowsAppSDK.Runtime.Packages;

internal class AutoInitialize
{
    internal static void AccessWindowsAppSDK()
    {
        if (!Bootstrap.TryInitialize(
                0x00010007,
                string.Empty,
                new PackageVersion(Version.UInt64),
                Options,
                out int hr))
        {
            global::System.Environment.Exit(hr);
        }
    }

    internal static Bootstrap.InitializeOptions Options =>
        Bootstrap.InitializeOptions.OnNoMatch_ShowUI;
}
