/*
 * Defines three binary format presets, each a version string with two flags; readers and writers
 * carry one, chosen by name or as the newest.
 */
namespace ObmeLor.Core;

public class BinarySerializationSettings
{
    public static BinarySerializationSettings V1_0 = new ("1.0")
    {
        IncludeNullables = false,
        RPCClientWorkaround = false
    };

    public static BinarySerializationSettings V1_1 = new ("1.1")
    {
        IncludeNullables = true,
        RPCClientWorkaround = false
    };

    public static BinarySerializationSettings V1_2 = new ("1.2")
    {
        IncludeNullables = true,
        RPCClientWorkaround = true
    };

    public bool RPCClientWorkaround { get; set; }
    public bool IncludeNullables { get; set; }
    public String Version { get; set; }

    public static BinarySerializationSettings Latest => V1_2;

    /// <summary>
    /// Unknown strings, such as "1.3" or "v1.1", fall back to V1_0 rather than failing.
    /// </summary>
    public static BinarySerializationSettings ConvertVersionString(string version)
    {
        return version switch {
            "1.0" => V1_0,
            "1.1" => V1_1,
            "1.2" => V1_2,
            _ => V1_0
        };
    }

    /// <summary>
    /// Private, so the static presets are the only instances.
    /// </summary>
    private BinarySerializationSettings(string version)
    {
        Version = version;
    }
}
