using ObmeLor.Core;

namespace PRSServer
{
    /// <summary>
    /// The type of server
    /// </summary>
    public enum ServerType
    {
        Database = 0,
        GPS = 1,
        Schedule = 2,
        AutoDiscovery = 3,
        Web = 4,
        Certificate = 5,
        /// <summary>
        /// Other is -1, outside the 0 to 5 range of the named kinds.
        /// </summary>
        Other = -1
    }
}
