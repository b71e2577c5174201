/*
 * Holds the package family name of the Windows App Runtime 1.7 main package.
 */
namespace Microsoft.WindowsAppSDK.Runtime.Packages;


internal class Main
{
    internal const string PackageFamilyName = "MicrosoftCorporationII.WinAppRuntime.Main.1.7_8wekyb3d8bbwe";
}
