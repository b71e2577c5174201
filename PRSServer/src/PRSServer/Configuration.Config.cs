/*
 * Holds one list of strings as local configuration settings. Its setter does nothing when Equals
 * reports the new list equal, which for List<string> means the same instance; otherwise it stores
 * the list and raises a change with the old and new lists.
 */
using System.Collections.Generic;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PRSServer
{
    class ServerStartupSettings : BaseObject, ILocalConfigurationSettings
    {
        private List<string> _startServers = new List<string>();
        
        public List<string> StartServers
        {
            get
            {
                return _startServers;
            }
            set
            {
                if (Equals(_startServers, value))
                    return;
                var _old = StartServers;
                _startServers = value;
                var _new = StartServers;
                OnPropertyChanged(nameof(StartServers), _old, _new);
            }
        }
    }
}
