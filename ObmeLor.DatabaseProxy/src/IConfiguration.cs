/*
 * Lookup contract for configuration values, either by section and key or by key alone.
 */
namespace ObmeLor.DatabaseProxy
{
    public interface IConfiguration
    {
        public string GetConfig(string section, string key);
        public string[] GetKeys(string section);
        public string GetConfig(string Key);
    }
}
