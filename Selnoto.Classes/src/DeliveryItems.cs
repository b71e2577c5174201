/*
 * Enumerates delivery item kinds and equipment movement directions; Scanned equals
 * ManufacturedItem and OnSite equals DropOff.
 */
namespace Selnoto.Classes
{
    public enum DeliveryItemType
    {
        ManufacturedItem,
        RequisitionItem,
        TreatmentItem,
        EquipmentItem,
        OtherItem,
        Scanned = ManufacturedItem

    }

    public enum DeliveryEquipmentType
    {
        DropOff, PickUp,
        OnSite = DropOff, Pickup = PickUp
    }
}
