/*
 * Attaches documents to equipment as a many-to-many link using Equipment's view and edit
 * permissions, and adds no members of its own.
 */
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Equipment>), CanEdit = typeof(CanEdit<Equipment>),
        CanDelete = typeof(CanEdit<Equipment>))]
    [UserTracking(typeof(Equipment))]
    public class EquipmentDocument : EntityDocument<EquipmentLink>, IManyToMany<Equipment, Document>,
        ILicense<EquipmentLicense>
    {
    }
}
