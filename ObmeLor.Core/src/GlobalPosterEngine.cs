using ObmeLor.Configuration;

namespace ObmeLor.Core;

/// <summary>
/// Settings shared by all posters, stored once for the database.
/// </summary>
public interface IGlobalPosterSettings : IGlobalConfigurationSettings
{
}

public interface IGlobalSettingsPoster
{
    /// <summary>
    /// Settings shared by all posters; null when none have been set.
    /// </summary>
    IGlobalPosterSettings? GlobalSettings { get; set; }
}

/// <summary>
/// Loads and saves the shared poster settings.
/// </summary>
public interface IGlobalSettingsPosterEngine
{
    IGlobalPosterSettings? GetGlobalSettings();
    void SaveGlobalSettings(IGlobalPosterSettings settings);
}
