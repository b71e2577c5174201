/*
 * Carries a group selection and an equipment selection; the default means All Equipment
 * (Guid.Empty) with every item checked (CoreUtils.FullGuid).
 */
using System;

namespace PrivaTor;

public class EquipmentSelectorData
{
    public Guid[] Groups { get; set; }
    public Guid[] Equipment { get; set; }
    
    public EquipmentSelectorData(Guid[] groups, Guid[] equipment)
    {
        Groups = groups;
        Equipment = equipment;
    }

    public EquipmentSelectorData() : this(new Guid[] { Guid.Empty },
                                          new Guid[] { ObmeLor.Core.CoreUtils.FullGuid })
    {
    }
}
