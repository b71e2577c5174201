/*
 * Holds the package family name of the Windows App Runtime 1.7 framework package.
 */
namespace Microsoft.WindowsAppSDK.Runtime.Packages;


internal class Framework
{
    internal const string PackageFamilyName = "Microsoft.WindowsAppRuntime.1.7_8wekyb3d8bbwe";
}
