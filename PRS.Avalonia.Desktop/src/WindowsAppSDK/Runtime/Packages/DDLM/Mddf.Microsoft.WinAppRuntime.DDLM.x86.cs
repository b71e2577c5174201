/*
 * Holds the package family name of the x86 DDLM runtime package, version 7000.617.2103.0.
 */
namespace Microsoft.WindowsAppSDK.Runtime.Packages.DDLM;


internal class X86
{
    internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.7000.617.2103.0-x8_8wekyb3d8bbwe";
}
