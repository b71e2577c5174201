/*
 * Global settings record for the stored database version, starting at 0.00 when new.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace ObmeLor.Database;

public class DatabaseVersion: BaseObject, IGlobalConfigurationSettings {
    
    public string Version { get; set; }

    public DatabaseVersion()
    {
        Version = "0.00";
    }
}
