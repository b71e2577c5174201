/*
 * Holds the process-wide configuration source that Proxy reads server credentials from.
 */
namespace ObmeLor.DatabaseProxy
{
    public static class ConfigurationManager
    {
        public static IConfiguration? Configuration { get; set; }
    }
}
