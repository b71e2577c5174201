/*
 * Holds one global configuration setting, a boolean that defaults to true and raises a change only
 * when it is set to a different value.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ShipmentSettings : BaseObject, IGlobalConfigurationSettings
{
    public bool CloseManufacturingPacketOnScan
    {
        get => GetValue<bool>(ref _closeManufacturingPacketOnScan);
        set
        {
            if (_closeManufacturingPacketOnScan == value) return;
            SetProperty(ref _closeManufacturingPacketOnScan, value, nameof(CloseManufacturingPacketOnScan));
        }
    } 
    
    private bool _closeManufacturingPacketOnScan = true;
}
