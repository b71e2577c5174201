/*
 * Holds the settings for a server whose Type reports ServerType.Schedule, which carry only the
 * database server name. Its setter follows the same compare, store and notify pattern as the other
 * server settings.
 */
namespace PRSServer;

using System;

using ObmeLor.Core;

[AdministratorOnly]
public class ScheduleServerProperties : ServerProperties
{
    private string _server;

    [ComboLookupEditor(typeof(DatabaseServerLookupGenerator))]
    [EditorSequence(1)]
    public string Server
    {
        get => GetValue(ref _server, nameof(Server));
        set
        {
            if (string.Equals(_server, value, StringComparison.Ordinal))
                return;
            var oldValue = Server;
            SetValue(ref _server, nameof(Server), value);
            OnPropertyChanged(nameof(Server), oldValue, Server);
        }
    }

    public ScheduleServerProperties()
    {
    }

    public override ServerType Type() => ServerType.Schedule;
}
