/*
 * Provides shortcuts that build a UserConfiguration<T> for a single load or save. SaveUser always
 * writes to the default empty section, whatever section the settings were loaded from.
 */
namespace ObmeLor.Configuration;

using ObmeLor.Core;

public static class UserConfigurationExtensions
{
    public static void SaveUser<T>(this T settings)
        where T : IUserConfigurationSettings, new()
    {
        new UserConfiguration<T>("").Save(settings);
    }
}

public static class UserConfiguration
{
    public static T Load<T>(bool useCache = true, string section = "")
        where T : IUserConfigurationSettings, new()
        => new UserConfiguration<T>(section).Load(useCache);

    public static void Save<T>(T obj, string section = "")
        where T : IUserConfigurationSettings, new()
        => new UserConfiguration<T>(section).Save(obj);
}
