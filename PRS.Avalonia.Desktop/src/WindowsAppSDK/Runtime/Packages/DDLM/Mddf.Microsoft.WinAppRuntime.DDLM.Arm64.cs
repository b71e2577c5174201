/*
 * Holds the package family name of the Arm64 DDLM runtime package, version 7000.617.2103.0.
 */
namespace Microsoft.WindowsAppSDK.Runtime.Packages.DDLM;


internal class Arm64
{
    internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.7000.617.2103.0-a6_8wekyb3d8bbwe";
}
