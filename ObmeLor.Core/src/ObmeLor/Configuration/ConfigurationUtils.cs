/*
 * Passes this assembly to CoreUtils.RegisterClasses so its types get registered.
 */
namespace ObmeLor.Configuration;

using ObmeLor.Core;

public static class ConfigurationUtils
{
    public static void RegisterClasses()
    {
        CoreUtils.RegisterClasses([typeof(ConfigurationUtils).Assembly]);
    }
}
