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
