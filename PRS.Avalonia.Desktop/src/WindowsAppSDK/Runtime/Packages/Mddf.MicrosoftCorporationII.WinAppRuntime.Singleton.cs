/*
 * Holds the package family name of the Windows App Runtime singleton package, which carries no
 * version.
 */
namespace Microsoft.WindowsAppSDK.Runtime.Packages;


internal class Singleton
{
    internal const string PackageFamilyName = "MicrosoftCorporationII.WinAppRuntime.Singleton_8wekyb3d8bbwe";
}
