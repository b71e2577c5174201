/*
 * Joins one delivery to one equipment record with a type, as a persisted many-to-many entity whose
 * view, edit and delete permission checks are all tied to Delivery. The two link properties are
 * marked for cascade delete, and the static constructor registers default columns drawn through
 * those links.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Delivery>), CanEdit = typeof(CanEdit<Delivery>), CanDelete = typeof(CanEdit<Delivery>))]
    public class DeliveryEquipment : Entity, IRemotable, IPersistent, ILicense<LogisticsLicense>, IManyToMany<Delivery, Equipment>
    {
        private DeliveryLink _delivery;
        private EquipmentLink _equipment;
        private DeliveryEquipmentType _type;

        /// <summary>
        /// Editor sequence values order the three properties 1, 2 and 3 in the editor.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(1)]
        public DeliveryLink Delivery
        {
            get => GetValue(ref _delivery);
            set => SetValue(ref _delivery, value);
        }

        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(2)]
        public EquipmentLink Equipment
        {
            get => GetValue(ref _equipment);
            set => SetValue(ref _equipment, value);
        }

        [EditorSequence(3)]
        public DeliveryEquipmentType Type
        {
            get => GetValue(ref _type);
            set => SetValue(ref _type, value);
        }

        /// <summary>
        /// A static constructor runs once before the type is first used, so these four default
        /// columns are registered a single time; Type gets a fixed width of 70.
        /// </summary>
        static DeliveryEquipment()
        {
            DefaultColumns.Add<DeliveryEquipment>(x => x.Delivery.Number);
            DefaultColumns.Add<DeliveryEquipment>(x => x.Equipment.Code);
            DefaultColumns.Add<DeliveryEquipment>(x => x.Equipment.Description);
            DefaultColumns.Add<DeliveryEquipment>(x => x.Type, width: 70);
        }
    }
}
