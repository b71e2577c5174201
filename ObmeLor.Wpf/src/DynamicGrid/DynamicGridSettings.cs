/*
 * Holds a grid's view mode for either user or global configuration; Default is the enum's zero
 * value.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public class DynamicGridSettings: BaseObject, IUserConfigurationSettings, IGlobalConfigurationSettings
    {
        public enum DynamicGridViewMode
        {
            Default = 0,
            Normal = 1,
            DirectEdit = 2
        }
        
        public DynamicGridViewMode ViewMode { get; set; }
    }
    
}
