/*
 * Copies saved records of one entity type together with registered child records. AddChild
 * registers each child either through an entity link property or through a column matched against
 * a value taken from the parent. Duplicate loads the requested records by ID, saves each as a new
 * record, then follows the relationships recursively. Relationships must be registered before
 * Duplicate runs, and each step only uses those whose parent type matches the type being copied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Core;

public class EntityDuplicator<TEntity> : IEntityDuplicator where TEntity : Entity, IRemotable, IPersistent
{
    /// <summary>
    /// Relationships are matched by parent type, so a child type that is also registered as a
    /// parent has its own children copied in turn.
    /// </summary>
    private readonly List<IRelationship> _relationships = new();

    public void Duplicate(IEnumerable<TEntity> entites)
    {
        // The top-level records are found by ID and get no link action.
        Duplicate(typeof(TEntity), FilterBuilder.InList(Filter<TEntity>.Where(x => x.ID), entites.Select(x => x.ID).ToArray()));
    }

    /// <summary>
    /// Each saved copy gets a new ID, and children are then found by the original linked value and
    /// copied the same way, each copy linked to the parent's copy.
    /// </summary>
    private void Duplicate(Type parent, IFilter filter, Action<Entity>? link = null)
    {
        // Each row loads only local columns, and the copy is built from those values.
        var table = ClientFactory.CreateClient(parent).Query(filter, Columns.Local(parent), null, null);
        foreach (var row in table.Rows)
        {
            var entity = row.ToObject(parent) as Entity;
            // Child filters are built before the ID changes, so they use the original values.
            var childFilters = _relationships.Where(x => x.ParentType == parent).Select(x => (Relationship: x, Filter: x.GetFilter(entity!))).ToList();
            // An empty ID marks the record as new for the save. The saved entity is then passed to
            // the child link, which reads the parent copy from it.
            entity!.ID = Guid.Empty;
            link?.Invoke(entity);
            entity.CommitChanges();

            ClientFactory.CreateClient(parent).Save(entity, "Duplicated Record");

            foreach (var (relationship, childFilter) in childFilters)
            {
                // The filter was built from the original record, before its ID was cleared.
                Duplicate(relationship.ChildType, childFilter, child => relationship.Link(child, entity));
            }
        }
    }
    
    /// <summary>
    /// Registers a child found through an entity link property. For childkey x =&gt; x.Job, the
    /// column becomes "Job.ID". It is matched against the original parent's ID, and on each copy it
    /// is set to the parent copy's ID.
    /// </summary>
    public void AddChild<TParent,TChild,TParentLink>(Expression<Func<TChild, TParentLink>> childkey) where TParent : Entity, IRemotable, IPersistent where TChild : Entity, IRemotable, IPersistent where TParentLink : IEntityLink<TParent>
    {
        _relationships.Add(new EntityLinkRelationship<TParent, TChild>
        {            
            Column = new Column<TChild>($"{CoreUtils.GetFullPropertyName(childkey, ".")}.ID")
        });
    }

    /// <summary>
    /// Registers a child found through any column. The value function is called on the original
    /// parent to find the children and on the saved copy to fill each child's column.
    /// </summary>
    public void AddChild<TParent,TChild>(Column<TChild> linkColumn, Func<TParent,object> value) where TParent : Entity, IRemotable, IPersistent where TChild : Entity, IRemotable, IPersistent
    {
        _relationships.Add(new GenericRelationship<TParent,TChild>()
        {
            Column = linkColumn,
            Func = value
        });
    }

    /// <summary>
    /// Each entity must be a TEntity, or the cast throws while the list is enumerated.
    /// </summary>
    void IEntityDuplicator.Duplicate(IEnumerable<BaseObject> entities) => Duplicate(entities.Cast<TEntity>());

    /// <summary>
    /// One parent-child link: how to find a parent's children, and how to point a copied child at
    /// the parent's copy.
    /// </summary>
    private interface IRelationship
    {
        Type ParentType { get; }
        Type ChildType { get; }
        IFilter GetFilter(Entity parent);
        void Link(Entity child, Entity parent);
    }

    private class EntityLinkRelationship<TParent, TChild> : IRelationship
    {
        public Type ParentType => typeof(TParent);
        public Type ChildType => typeof(TChild);

        public Column<TChild> Column { get; set; }

        public IFilter GetFilter(Entity parent)
        {
            return FilterBuilder.IsEqualTo(Filter<TChild>.Where<Guid>(Column), (Guid?)parent.ID);
        }

        /// <summary>
        /// Column.Property is the full "Job.ID" path, so the new parent ID lands in the child's
        /// link.
        /// </summary>
        public void Link(Entity child, Entity parent) => child.SetPropertyValue(Column.Property, parent.ID);
    }

    private class GenericRelationship<TParent,TChild> : IRelationship where TParent : Entity
    {
        public Type ParentType => typeof(TParent);
        public Type ChildType => typeof(TChild);

        public Column<TChild> Column { get; set; }
        public Func<TParent, object> Func { get; set; }
        public IFilter GetFilter(Entity parent)
        {
            return FilterBuilder.IsEqualTo(Filter<TChild>.Where<object>(Column), Func((parent as TParent)!));
        }

        public void Link(Entity child, Entity parent) => child.SetPropertyValue(Column.Property, Func((parent as TParent)!));
    }
}
