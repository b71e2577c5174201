/*
 * A generic persisted link between two stages under a parent entity, with a relationship type and
 * an integer offset. Each property reads and writes its field through the base entity's GetValue
 * and SetValue.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public abstract class GanttRelationship<TEntityLink, TStageLink>: Entity, IRemotable, IPersistent
        where TEntityLink: IEntityLink, new()
        where TStageLink: IEntityLink, new()
    {
        private TEntityLink parent;
        private TStageLink predecessor;
        private TStageLink successor;
        private GanttRelationshipType type;
        private int offset;
        
        /// <summary>
        /// Deleting the parent deletes this relationship as well.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        public TEntityLink Parent
        {
            get => GetValue(ref parent);
            set => SetValue(ref parent, value);
        }

        /// <summary>
        /// Deleting a stage only clears this link, so a relationship can remain with Predecessor or
        /// Successor empty.
        /// </summary>
        [EntityRelationship(DeleteAction.SetNull)]
        public TStageLink Predecessor
        {
            get => GetValue(ref predecessor);
            set => SetValue(ref predecessor, value);
        }

        [EntityRelationship(DeleteAction.SetNull)]
        public TStageLink Successor
        {
            get => GetValue(ref successor);
            set => SetValue(ref successor, value);
        }

        public GanttRelationshipType Type
        {
            get => GetValue(ref type);
            set => SetValue(ref type, value);
        }

        public int Offset
        {
            get => GetValue(ref offset);
            set => SetValue(ref offset, value);
        }
    }
}
