using System;

namespace ObmeLor.Core;

/// <summary>
/// SetSettings receives an object expected to be of SettingsType.
/// </summary>
public interface ISettingsImporter
{
    Type SettingsType { get; }

    void SetSettings(object settings);
}

/// <summary>
/// An importer whose settings are of type TSettings.
/// </summary>
public interface ISettingsImporter<TSettings> : ISettingsImporter
{
}
