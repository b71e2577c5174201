/*
 * Disabled-base security descriptor for EquipmentLicense and Equipment; it carries no Caption
 * attribute.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class CanViewPrivateEquipment: DisabledSecurityDescriptor<EquipmentLicense, Equipment>
    {
        public CanViewPrivateEquipment() : base()
        {
        }
    }
}
