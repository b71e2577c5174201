namespace ObmeLor.DeviceIdentifier;

/// <summary>
/// Static holder with no members.
/// </summary>
public static class DeviceID
{
}
