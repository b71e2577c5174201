/*
 * Plain auto-property data holder implementing ILocalConfigurationSettings; nothing here checks or
 * defaults a value, so its strings and arrays stay null until assigned.
 */
using ObmeLor.Configuration;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class AutoDiscoverySettings: ILocalConfigurationSettings
    {
        public string Name { get; set; }
        /// <summary>
        /// URLs and Logo are arrays handed out by reference, so a caller that changes an element
        /// changes this object's data.
        /// </summary>
        public string [] URLs { get; set; }
        public SerializerProtocol Protocol { get; set; }
        public AutoUpdateType UpdateType { get; set; }
        
        public string UpdateLocation { get; set; }
        public string LibraryLocation { get; set; }
        public byte [] Logo { get; set; }

        // Admin Updates
        public bool UpdateAdmin { get; set; }
        public AutoUpdateChannel UpdateChannel { get; set; }

        public string GoogleAPIKey { get; set; }
        public string ColorScheme { get; set; }
    }
}
