/*
 * Defines a generic join record between a kanban card and one other entity, plus one concrete
 * subclass per entity type that fixes which entity and link type it joins. Each subclass takes its
 * view, edit and delete rights from the linked entity's own rights. Both link properties follow
 * the same setter pattern: skip equal values, store the new one, then raise a change carrying the
 * old and new values.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Join record that attaches a kanban task card to another entity. Deleting either side removes
    /// the join.
    /// </summary>
    public abstract class EntityKanban<TEntity, TLink> : Entity, IRemotable, IPersistent, ILicense<TaskManagementLicense>
        where TEntity : Entity
        where TLink : IEntityLink<TEntity>, new()
    {

        /// <summary>
        /// Backing field for Entity; the new() constraint on TLink means the link type has a
        /// parameterless constructor.
        /// </summary>
        private TLink _entity;

        [EntityRelationship(DeleteAction.Cascade)]
        public TLink Entity 
        {
            get => GetValue(ref _entity);
            set {
                // An equal value returns early, so reassigning the same link raises no change
                // notification; equality here is whatever TLink's Equals defines.
                if (Equals(_entity, value)) return;
                // The old value is read through the getter rather than the field, so the
                // notification reports the same value callers saw.
                var before = Entity;
                SetValue(ref _entity, value);
                // Reading Entity again after SetValue passes the stored value as the new one.
                OnPropertyChanged(nameof(Entity), before, Entity);
            }
        }

        private KanbanLink _kanban;

        [EntityRelationship(DeleteAction.Cascade)]
        public KanbanLink Kanban
        {
            get => GetValue(ref _kanban);
            set
            {
                // Same early return as Entity: assigning an equal KanbanLink leaves the record
                // unmarked.
                if (Equals(_kanban, value)) return;
                var before = Kanban;
                SetValue(ref _kanban, value);
                OnPropertyChanged(nameof(Kanban), before, Kanban);
            }
        }
    }

    /// <summary>
    /// Access follows the linked entity. Delete needs only edit rights on it, so anyone who can
    /// edit the entity can detach its cards.
    /// </summary>
    [EntitySecurity(
        CanView = typeof(CanView<PickingList>),
        CanEdit = typeof(CanEdit<PickingList>),
        CanDelete = typeof(CanEdit<PickingList>)
    )]
    public class PickingListKanban : EntityKanban<PickingList, PickingListLink>
    {
        
    }
    
    /// <summary>
    /// Kept so existing records still load.
    /// </summary>
    [Obsolete("Replaced with PickingListKanban")]
    [EntitySecurity(
        CanView = typeof(CanView<Requisition>),
        CanEdit = typeof(CanEdit<Requisition>),
        CanDelete = typeof(CanEdit<Requisition>)
    )]
    public class RequisitionKanban: EntityKanban<Requisition, RequisitionLink>
    {
        
    }

    /// <summary>
    /// From here down every subclass follows the PickingListKanban rights pattern, with only the
    /// entity and its link type changing.
    /// </summary>
    [EntitySecurity(
        CanView = typeof(CanView<Setout>),
        CanEdit = typeof(CanEdit<Setout>),
        CanDelete = typeof(CanEdit<Setout>)
    )]
    public class SetoutKanban: EntityKanban<Setout, SetoutLink>
    {
        
    }
    
    [EntitySecurity(
        CanView = typeof(CanView<Delivery>),
        CanEdit = typeof(CanEdit<Delivery>),
        CanDelete = typeof(CanEdit<Delivery>)
    )]
    public class DeliveryKanban: EntityKanban<Delivery, DeliveryLink>
    {
        
    }
    
    [EntitySecurity(
        CanView = typeof(CanView<PurchaseOrder>),
        CanEdit = typeof(CanEdit<PurchaseOrder>),
        CanDelete = typeof(CanEdit<PurchaseOrder>)
    )]
    public class PurchaseOrderKanban: EntityKanban<PurchaseOrder, PurchaseOrderLink>
    {
        
    }
    
    [EntitySecurity(
        CanView = typeof(CanView<ManufacturingPacket>),
        CanEdit = typeof(CanEdit<ManufacturingPacket>),
        CanDelete = typeof(CanEdit<ManufacturingPacket>)
    )]
    public class ManufacturingPacketKanban: EntityKanban<ManufacturingPacket, ManufacturingPacketLink>
    {
        
    }

    [EntitySecurity(
        CanView = typeof(CanView<JobRequisition>),
        CanEdit = typeof(CanEdit<JobRequisition>),
        CanDelete = typeof(CanEdit<JobRequisition>)
    )]
    public class JobRequisitionKanban: EntityKanban<JobRequisition, JobRequisitionLink>
    {
        
    }

    [EntitySecurity(
        CanView = typeof(CanView<MeetingItem>),
        CanEdit = typeof(CanEdit<MeetingItem>),
        CanDelete = typeof(CanEdit<MeetingItem>)
    )]
    public class MeetingItemKanban: EntityKanban<MeetingItem, MeetingItemLink>
    {
        
    }

    /// <summary>
    /// As with the others, deleting a milestone join needs only edit rights on the milestone.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<JobDocumentSetMileStone>),
        CanEdit = typeof(CanEdit<JobDocumentSetMileStone>),
        CanDelete = typeof(CanEdit<JobDocumentSetMileStone>))]
    public class JobDocumentSetMileStoneKanban : EntityKanban<JobDocumentSetMileStone, JobDocumentSetMileStoneLink>
    {

    }
}
