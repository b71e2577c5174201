namespace ObmeLor.Core;

/// <summary>
/// Adds a typed settings object to an importer. ImportFactory.Create reads SettingsType,
/// deserializes the stored settings and passes them to SetSettings.
/// </summary>
public abstract class SettingsImporter<T, TSettings> : BaseImporter<T>, ISettingsImporter<TSettings>
    where T : Entity, IRemotable, IPersistent, new()
    where TSettings: BaseObject, new()
{
    public Type SettingsType => typeof(TSettings);

    public void SetSettings(object settings)
    {
        if (settings is TSettings tSettings)
        {
            Settings = tSettings;
        }
        else
        {
            // An object of any other type is rejected, and the current settings are left as they
            // were.
            throw new Exception($"{settings} is not a {typeof(TSettings)}");
        }
    }

    public TSettings Settings { get; set; } = new TSettings();
}
