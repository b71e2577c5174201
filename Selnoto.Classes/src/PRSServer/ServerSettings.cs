/*
 * Local configuration holding a server type and that server's properties as serialized text.
 * CreateServer builds a Server with the given key and type and deserializes the text into the
 * class matching the type. When that yields properties, it copies their Name onto the server. It
 * commits the changes before returning.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Integration;

namespace PRSServer;

public class ServerSettings : ILocalConfigurationSettings
{
    public ServerType Type { get; set; }

    public string Properties { get; set; }

    public Server CreateServer(string key)
    {
        var result = new Server();

        result.Key = key;

        result.Type = Type;
        
        // For None, Web with no matching text, or any type without a case, this can be null,
        // leaving Properties and Name unset.
        var properties = DeserializeServerProperties();

        if (properties != null)
        {
            result.Properties = properties;

            result.Name = result.Properties.Name;
        }
 
        result.CommitChanges();

        return result;
    }
    
    public ServerProperties DeserializeServerProperties()
    {
        // Each type maps to exactly one concrete class, and Properties must be text that class
        // deserializes from. The aliases Scheduler and CertificateEngine share values with
        // Schedule and Certificate, so they reach those cases.
        switch (Type)
        {
            case ServerType.Database:
                return Serialization.Deserialize<DatabaseServerProperties>(Properties);
            case ServerType.GPS:
                return Serialization.Deserialize<GPSServerProperties>(Properties);
            case ServerType.AutoDiscovery:
                return Serialization.Deserialize<AutoDiscoveryServerProperties>(Properties);
            case ServerType.Schedule:
                return Serialization.Deserialize<ScheduleServerProperties>(Properties);
            case ServerType.Web:
                return Serialization.Deserialize<WebServerProperties>(Properties);
            case ServerType.Certificate:
                return Serialization.Deserialize<CertificateEngineProperties>(Properties);
            default:
                return null;
        }
    }
}
