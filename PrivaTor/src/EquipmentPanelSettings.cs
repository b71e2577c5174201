/*
 * Holds one global configuration flag, CustomerFilterEnabled, which is false on every newly
 * created settings object.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor
{
    public class EquipmentPanelSettings : BaseObject, IGlobalConfigurationSettings
    {
        public bool CustomerFilterEnabled { get; set; }

        public EquipmentPanelSettings()
        {
            CustomerFilterEnabled = false;
        }
    }
}
