/*
 * Stores the pixel height of the group list row used in multiple-groups mode, which defaults to
 * 200. The event argument types here carry the settings or the current selection when the
 * equipment selector raises its events.
 */
using System;

namespace PrivaTor;

public class EquipmentSelectorSettings
{
    public double SplitPosition { get; set; }

    public EquipmentSelectorSettings()
    {
        SplitPosition = 200;
    }
}

public class EquipmentSelectorSettingsChangedArgs : EventArgs
{
    public EquipmentSelectorSettings Settings { get; private set; }

    public EquipmentSelectorSettingsChangedArgs(EquipmentSelectorSettings settings)
    {
        Settings = settings;
    }
}

public class EquipmentSelectorSelectionChangedArgs : EventArgs
{
    public EquipmentSelectorData Selection { get; private set; }

    public EquipmentSelectorSelectionChangedArgs(EquipmentSelectorData selection)
    {
        Selection = selection;
    }
}
