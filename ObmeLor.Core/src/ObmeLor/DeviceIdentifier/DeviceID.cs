using DeviceId;

namespace ObmeLor.DeviceIdentifier;

/// <summary>
/// The fingerprint of this machine that a licence is bound to.
/// </summary>
public static class DeviceID
{
    private static string? _value;

    /// <summary>
    /// Built once from the machine name and network addresses, so it stays the same for the life of the process.
    /// </summary>
    public static string Value() => _value ??= new DeviceIdBuilder()
        .AddMachineName()
        .AddMacAddress(excludeWireless: true, excludeDockerBridge: true)
        .ToString();
}
