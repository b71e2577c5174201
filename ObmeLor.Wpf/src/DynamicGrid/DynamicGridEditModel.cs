/*
 * Tracks pending edits to a dynamic grid's child entities, grouped by child type, parent entity
 * and the two properties that link them, and writes them out one level at a time. The root model
 * owns the top-level entities. Its Save stores them, copies each parent's link value into its
 * children, deletes children marked deleted, and then repeats for the next level using the
 * recorded parent-to-child relations. Child models serve nested editors: on first read they copy
 * the parent model's entries and snapshot its entities, Save pushes their lists and relations up
 * into the parent, and Cancel restores those snapshots.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using Microsoft.CodeAnalysis;

namespace ObmeLor.DynamicGrid;

public abstract class BaseDynamicGridEditModel
{
    /// <summary>
    /// Wraps one child entity with the state needed to save or undo it: the original values
    /// captured from the entity, an optional snapshot, and a deletion mark that hides it from reads
    /// without removing it.
    /// </summary>
    internal class Entry
    {
        public Entry(Entity entity)
        {
            Entity = entity;
            OriginalValues = new Dictionary<string, object?>();
        }

        public Entity Entity { get; }

        public BaseObjectSnapshot<Entity>? Snapshot { get; set; }
        public Dictionary<string, object?> OriginalValues { get; set; }

        /// <summary>
        /// An entry counts as changed as soon as any original value has been recorded, even if the
        /// current value has since been set back.
        /// </summary>
        public bool Changed => OriginalValues.Count > 0;
        public bool Deleted { get; set; }
    }

    /// <summary>
    /// The key holds the parent entity itself, so the same child type under two parents, or under
    /// one parent through different link properties, keeps separate lists.
    /// </summary>
    internal Dictionary<(Type type, Entity parent, IProperty parentID, IProperty childID), List<Entry>> _childrenMap =
        new();

    /// <summary>
    /// Maps a parent type to the child relations registered under it, which lets Save find the next
    /// level to process from the types saved at the current one.
    /// </summary>
    internal Dictionary<Optional<Type>, HashSet<(Type type, IProperty parentID, IProperty childID)>> _childTypes =
        new();

    public abstract void Cancel();
    public abstract void Save();

    public void TakeSnapshots<TParent, T>(TParent parent, IProperty parentID, IProperty childID)
        where TParent : Entity
    {
        if (_childrenMap.TryGetValue((typeof(T), parent, parentID, childID), out var children))
        {
            foreach (var child in children)
            {
                // The ??= keeps the first snapshot, so calling this again does not replace the
                // pre-edit state with a state that already includes edits.
                child.Snapshot ??= child.Entity.TakeSnapshot();
            }
        }
    }

    public virtual void AddChildEntities<TParent, T>(TParent parent, IProperty parentID, IProperty childID,
        IEnumerable<Entity> children)
        where TParent : Entity
    {
        // Creates an empty list the first time this key is used.
        var set = _childrenMap.GetValueOrAdd((typeof(T), parent, parentID, childID));

        foreach (var child in children)
        {
            // Entities are matched with ==, so adding the same child again reuses its entry
            // instead of creating a duplicate.
            var rec = set.FirstOrDefault(x => x.Entity == child);
            if (rec is null)
            {
                rec = new Entry(child);
                set.Add(rec);
            }

            // TryAdd keeps the first original value recorded for each key, so later adds cannot
            // overwrite the value from before the first edit.
            foreach (var (key, value) in child.OriginalValueList)
                rec.OriginalValues.TryAdd(key, value);
        }

        // Registers the relation under the parent type even when no children were passed, so Save
        // still visits it.
        _childTypes.GetValueOrAdd(typeof(TParent)).Add((typeof(T), parentID, childID));
    }

    public void DeleteChildEntities<TParent, T>(TParent parent, IProperty parentID, IProperty childID,
        IEnumerable<Entity> children) where TParent : Entity
    {
        // Only sets the deletion mark, and Save later removes only children that have a non-empty
        // ID. Children with no entry, or a key that was never added, are ignored.
        if (_childrenMap.TryGetValue((typeof(T), parent, parentID, childID), out var set))
        {
            foreach (var child in children)
            {
                foreach (var rec in set)
                {
                    if (rec.Entity == child)
                    {
                        rec.Deleted = true;
                    }
                }
            }
        }
    }

    internal virtual bool TryGetChildEntries<TParent, T>(TParent parent, IProperty parentID, IProperty childID, [NotNullWhen(true)] out IEnumerable<Entry>? children)
        where TParent : Entity
        where T : Entity
    {
        if (_childrenMap.TryGetValue((typeof(T), parent, parentID, childID), out var list))
        {
            // The Where is deferred over the live list, so entries added or deleted later show up
            // when the result is enumerated. Returns true with an empty sequence when every entry
            // is deleted.
            children = list.Where(x => x.Deleted == false);
            return true;
        }

        children = null;
        return false;
    }

    public bool TryGetChildEntities<TParent, T>(TParent parent, IProperty parentID, IProperty childID,
        [NotNullWhen(true)] out IEnumerable<T>? children)
        where TParent : Entity where T : Entity
    {

        if (TryGetChildEntries<TParent, T>(parent, parentID, childID, out var entries))
        {
            // Entities that are not of type T become null from the as cast and are dropped by
            // NotNull.
            children = entries.Select(x => x.Entity as T).NotNull();
            return true;
        }

        children = null;
        return false;
    }
    
    public bool TryGetChildEntities<TParent, T>(TParent parent, Expression<Func<TParent, Guid>> parentID, Expression<Func<T, Guid>> childID,
        [NotNullWhen(true)] out IEnumerable<T>? children)
        where TParent : Entity where T : Entity
    {
        // Resolves both lambdas to schema properties and then uses the property-based overload.
        return TryGetChildEntities<TParent, T>(parent, DatabaseSchema.PropertyStrict(parentID), DatabaseSchema.PropertyStrict(childID), out children);
    }
}

public class RootDynamicGridEditModel : BaseDynamicGridEditModel
{
    private Type _rootType;
    private List<Entity> _rootEntities;

    public RootDynamicGridEditModel(IDynamicGrid rootGrid, Type rootType, List<Entity> root)
    {
        RootGrid = rootGrid;
        _rootType = rootType;
        _rootEntities = root;
    }

    public IDynamicGrid RootGrid { get; set; }

    /// <summary>
    /// Only the root entities are reverted here; child entries kept by this model are not touched.
    /// </summary>
    public override void Cancel()
    {
        foreach (var item in _rootEntities)
        {
            item.CancelChanges();
        }
    }

    public override void Save()
    {
        if (_rootEntities.Count == 0)
            return;

        var savingEntities = new Dictionary<Type, List<(Entity, bool)>>();
        var deletingEntities = new Dictionary<Type, List<Entity>>();

        // A root entity is flagged for saving when it reports changes or has an empty ID.
        // Unflagged entities stay in the list because their children still have to be walked.
        savingEntities[_rootType] = _rootEntities.Select(x => (x, x.IsChanged() || x.ID == Guid.Empty)).ToList();

        // Each pass saves one level and performs the deletions collected in the previous pass. The
        // loop stops once a level yields no children to save and no deletions.
        while (savingEntities.Count > 0 || deletingEntities.Count > 0)
        {
            foreach (var (type, list) in savingEntities)
            {
                var save = list.Where(x => x.Item2).Select(x => x.Item1).ToList();

                if (save.Count > 0)
                {
                    Client.Create(type).Save(save, "Saved by user");
                }

            }

            foreach (var (type, list) in deletingEntities)
            {
                if (list.Count > 0)
                {
                    Client.Create(type).Delete(list, "Deleted by user");
                }

            }

            // Collects the next level. Deletions found while walking this level go into
            // deletingEntities, which has just been cleared, so the next pass deletes them.
            var nextSave = new Dictionary<Type, List<(Entity, bool)>>();

            deletingEntities.Clear();

            foreach (var (type, list) in savingEntities)
            {
                if (_childTypes.TryGetValue(type, out var childTypes))
                {
                    foreach (var (childType, parentID, childID) in childTypes)
                    {
                        foreach (var (parent, updated) in list)
                        {
                            if (_childrenMap.TryGetValue((childType, parent, parentID, childID), out var children))
                            {
                                // The parent's link value is read after its batch was saved, so
                                // children get the value the parent holds after saving.
                                var parentValue = (Guid)parentID.Getter()(parent);
                                foreach (var child in children)
                                {
                                    if (child.Deleted) continue;

                                    childID.Setter()(child.Entity, parentValue);
                                }

                                List<(Entity, bool)>? childSaving = null;
                                List<Entity>? childDeleting = null;
                                foreach (var child in children)
                                {
                                    if (child.Deleted)
                                    {
                                        if (child.Entity.ID != Guid.Empty)
                                        {
                                            // A deleted child with an empty ID has never been
                                            // stored, so it is dropped without a delete call.
                                            childDeleting ??= deletingEntities.GetValueOrAdd(childType);
                                            childDeleting.Add(child.Entity);
                                        }

                                        continue;
                                    }


                                    // Every non-deleted child is queued for the next level, even
                                    // unchanged ones, so their own children are reached.
                                    childSaving ??= nextSave.GetValueOrAdd(childType);

                                    // Writes the recorded original values back into the entity's
                                    // OriginalValueList before it is saved.
                                    if (child.Changed)
                                    {
                                        foreach (var (key, value) in child.OriginalValues)
                                            child.Entity.OriginalValueList[key] = value;
                                    }

                                    // For example, a child with no recorded changes and a
                                    // non-empty ID is queued with false: it is walked but not
                                    // saved. A child with an empty ID is always saved.
                                    childSaving.Add((child.Entity, child.Changed || child.Entity.ID == Guid.Empty));
                                }
                            }
                        }
                    }
                }
            }

            savingEntities = nextSave;
        }
    }
}

public class ChildDynamicGridEditModel : BaseDynamicGridEditModel
{
    private BaseDynamicGridEditModel ParentModel;
    
    public ChildDynamicGridEditModel(BaseDynamicGridEditModel parent)
    {
        ParentModel = parent;
    }
    
    public override void Cancel()
    {
        // Only keys this nested model has read are reset, using the snapshots its reads took on
        // the parent's entries. Clearing Snapshot allows a fresh one to be taken next time.
        foreach (var (k, children) in _childrenMap)
        {
            if (ParentModel._childrenMap.TryGetValue(k, out var parentChildren))
            {
                foreach (var child in parentChildren)
                {
                    child.Snapshot?.ResetObject();
                    child.Snapshot = null;
                }
            }
        }
    }

    public override void AddChildEntities<TParent, T>(TParent parent, IProperty parentID, IProperty childID, IEnumerable<Entity> children)
    {
        base.AddChildEntities<TParent, T>(parent, parentID, childID, children);
    }

    public override void Save()
    {
        foreach (var kv in _childrenMap)
        {
            var (k, lst) = kv;
            foreach (var item in lst)
            {
                // Captures the entity's current original values into the entry, while keeping any
                // value the entry already holds.
                foreach (var (key, value) in item.Entity.OriginalValueList)
                    item.OriginalValues.TryAdd(key, value);

            }
            // Replaces the parent's list for this key, keeping only the parent's pending deletions
            // from entries this level never loaded; TryGetChildEntries copies the full non-deleted
            // list to keep that consistent.
            var merged = lst;
            if (ParentModel._childrenMap.TryGetValue(k, out var parentLst))
                merged = lst.Concat(parentLst.Where(x => x.Deleted && !lst.Any(y => y.Entity == x.Entity))).ToList();
            ParentModel._childrenMap[k] = merged;
        }

        // Merges this level's relations into the parent so the root's Save also visits child types
        // that were first registered here.
        foreach (var (parent, parentSet) in _childTypes)
        {
            var set = ParentModel._childTypes.GetValueOrAdd(parent);

            foreach (var item in parentSet)
            {
                set.Add(item);
            }
        }
    }

    internal override bool TryGetChildEntries<TParent, T>(TParent parent, IProperty parentID, IProperty childID,
        [NotNullWhen(true)] out IEnumerable<Entry>? children)
    {

        // An entry list already held at this level takes priority over the parent's.
        if (base.TryGetChildEntries<TParent, T>(parent, parentID, childID, out children))
            return true;

        // The parent may be another child model, so this lookup can recurse up to the root.
        if (ParentModel.TryGetChildEntries<TParent, T>(parent, parentID, childID, out var parentLst))
        {
            ParentModel.TakeSnapshots<TParent, T>(parent, parentID, childID);

            // Fresh entries with copies of the parent's OriginalValues and no Deleted flag wrap the
            // parent's live entities, so edits in this dialog touch the same objects and Cancel
            // relies on the parent's snapshots to undo them.
            var list = parentLst.Select(x => new Entry(x.Entity) { OriginalValues = new Dictionary<string, object?>(x.OriginalValues) }).ToList();
            // Caches the copied list, so later reads and Save use it instead of asking the parent
            // again.
            _childrenMap.Add((typeof(T), parent, parentID, childID), list);

            children = list;
            return true;
        }

        children = null;
        return false;
    }
}
