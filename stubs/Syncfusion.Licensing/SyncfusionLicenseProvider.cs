// Stand-in for Syncfusion.Licensing's SyncfusionLicenseProvider: keeps the registered key; nothing here checks or unlocks anything.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static string? LicenseKey { get; private set; }

    public static void RegisterLicense(string licenseKey) => LicenseKey = licenseKey;
}
