/*
 * Store for an entity type T whose rows are read and written as another entity type TNew, turning
 * each query, save and delete into a call on the TNew substore. Property names are translated
 * through maps that subclasses register; a standard property's obsolete-replacement name is the
 * fallback, and any other name is kept. Queries convert the filter, columns and sort to TNew, then
 * rename the result columns back to T's names. Saves copy values into fresh TNew entities, save
 * them, and copy the values from the saved entities back onto the caller's T entities. Four
 * concrete stores map the requisition types onto the picking-list types.
 */
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using ObmeLor.Database;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace PRSStores
{
    public class RenamedEntityStore<T, TNew> : BaseStore<T>
        where T : Entity, new()
        where TNew : Entity, new()
    {
        /// <summary>
        /// Maps an old full dotted property path to its new path. Dictionary.Add throws on a
        /// duplicate old name, so each old property can be mapped only once.
        /// </summary>
        private Dictionary<string, string> PropertyMaps = new Dictionary<string, string>();

        protected void AddPropertyMap(string oldProperty, string newProperty)
        {
            PropertyMaps.Add(oldProperty, newProperty);
        }

        /// <summary>
        /// Both paths come from the expressions as dotted names, so x =&gt; x.A.B is stored as
        /// "A.B".
        /// </summary>
        protected void AddPropertyMap<TValue>(System.Linq.Expressions.Expression<Func<T, TValue>> oldProperty, System.Linq.Expressions.Expression<Func<TNew, TValue>> newProperty)
        {
            PropertyMaps.Add(oldProperty.GetFullPropertyName("."), newProperty.GetFullPropertyName("."));
        }
        
        /// <summary>
        /// Explicit maps win over the schema's obsolete replacement. Null means the name carries
        /// over unchanged. The lookup is by property.Name, so map keys must match that form.
        /// </summary>
        private string? GetReplacementProperty(IProperty property)
        {
            if (property == null)
                return null;
            if (PropertyMaps.TryGetValue(property.Name, out var replacement))
                return replacement;
            if (property is StandardProperty standardProperty && standardProperty.ObsoleteReplacementProperty is { } obsoleteReplacementProperty)
                return obsoleteReplacementProperty;
            return null;
        }
        
        [return: NotNullIfNotNull("filter")]
        private Filter<TNew>? ConvertFilter(Filter<T>? filter)
        {
            if (filter == null)
                return null;

            var newFilter = new Filter<TNew>()
            {
                Property = GetReplacementProperty(filter.PropertyDefinition) ?? filter.Property,
                Operator = filter.Operator,
                Value = filter.Value,
                IsNot = filter.IsNot
            };
            foreach (var and in filter.Ands)
            {
                newFilter.And(ConvertFilter(and));
            }
            
            foreach (var or in filter.Ors)
            {
                newFilter.Or(ConvertFilter(or));
            }
            
            return newFilter;
        }

        [return: NotNullIfNotNull("columns")]
        private Columns<TNew>? ConvertColumns(Columns<T>? columns, Dictionary<string, string> columnMaps)
        {
            if (columns == null)
                return null;

            var newColumns = Columns.None<TNew>();
            foreach (var column in columns)
            {
                var columnName = column.Property;
                var replacement = GetReplacementProperty(column.PropertyDefinition);
                if (replacement != null)
                {
                    columnMaps[replacement] = columnName;
                    columnName = replacement;
                }

                newColumns.Add(columnName);
            }

            return newColumns;
        }

        /// <summary>
        /// Only sort orders built on a member expression carry over; any other expression yields
        /// null and drops that level and its thens. Property names are remapped as for filters.
        /// </summary>
        private SortOrder<TNew>? ConvertSortOrder(SortOrder<T>? sortOrder)
        {
            if (sortOrder == null)
                return null;
            if (!sortOrder.Expression.TryFindMemberExpression(out var memberExpression))
                return null;

            var propertyName = CoreUtils.GetFullPropertyName(memberExpression, ".");
            var newSortOrder = new SortOrder<TNew>(GetReplacementProperty(DatabaseSchema.Property(typeof(T), propertyName)!) ?? propertyName, sortOrder.Direction);
            // Thens that cannot be converted are skipped, and the remaining ones are kept in
            // order.
            foreach (var then in sortOrder.Thens)
            {
                var newThen = ConvertSortOrder(then);
                if (newThen != null)
                    newSortOrder.Thens.Add(newThen);
            }

            return newSortOrder;
        }
        
        /// <summary>
        /// The range is passed through unchanged. The other three arguments go to the substore in
        /// their TNew form.
        /// </summary>
        protected override CoreTable OnQuery(Filter<T>? filter, Columns<T>? columns, SortOrder<T>? sort, CoreRange? range)
        {
            var substore = FindSubStore<TNew>();
            var replacementColumns = new Dictionary<string, string>();
            var data = substore.Query(ConvertFilter(filter), ConvertColumns(columns, replacementColumns), ConvertSortOrder(sort), range);
            
            // Renames result columns back to the requested names. For example, with a map from
            // "Requisition.X" to "PickingList.X", the column fetched as "PickingList.X" is
            // returned as "Requisition.X".
            foreach (var column in data.Columns)
            {
                if (replacementColumns.TryGetValue(column.ColumnName, out var original)) 
                    column.ColumnName = original;
            }
            return data;
        }

        /// <summary>
        /// Only properties named in the entity's OriginalValueList are copied to the new TNew, each
        /// under its replacement name or its own name. A property is skipped when it does not exist
        /// on T or on TNew.
        /// </summary>
        protected override void OnSave(T entity, ref string? auditnote)
        {
            var substore = FindSubStore<TNew>();

            var props = new Dictionary<string, (IProperty oldProp, IProperty newProp)>();
            var newEntity = new TNew();
            foreach (var (propName, value) in entity.OriginalValueList)
            {
                var oldProp = DatabaseSchema.Property(typeof(T), propName);
                if (oldProp is not null)
                {
                    var propertyToSet = oldProp.Name;
                    if (GetReplacementProperty(oldProp) is { } newProp)
                        propertyToSet = newProp;
                    var newPropInfo = DatabaseSchema.Property(typeof(TNew), propertyToSet);   
                    if (newPropInfo is not null)
                    {
                        newPropInfo.Setter().Invoke(newEntity, oldProp.Getter()(entity));
                        // Keyed by the TNew property name because the copy-back loop walks the new
                        // entity's OriginalValueList.
                        props.Add(propertyToSet, (oldProp, newPropInfo));
                    }
                }
            }

            substore.Save(newEntity, auditnote);    
            
            // After the save, every property named in the new entity's OriginalValueList that maps
            // back is copied onto the caller's entity, so it reflects what the substore left on
            // the saved copy.
            foreach (var (propName, _) in newEntity.OriginalValueList)
            {
                if (props.TryGetValue(propName, out var propPair))
                {
                    propPair.oldProp.Setter().Invoke(entity, propPair.newProp.Getter()(newEntity));
                }
            }
        }

        /// <summary>
        /// Builds one property map from the union of OriginalValueList names across all entities,
        /// then converts, saves and copies back each entity by index. Unlike the single-entity
        /// save, props is keyed by the old T name, and columnMaps translates new names back to old
        /// ones.
        /// </summary>
        protected override void OnSave(T[] entities, ref string? auditnote)
        {
            var substore = FindSubStore<TNew>();
            
            var props = new Dictionary<string, (IProperty oldProp, IProperty newProp)>();
            var columnMaps = new Dictionary<string, string>();
            foreach (var entity in entities)
            {
                foreach (var (propName, _) in entity.OriginalValueList)
                {
                    // Each old name is resolved once, and later entities reuse that entry.
                    if (props.ContainsKey(propName))
                        continue;
                    
                    var oldProp = DatabaseSchema.Property(typeof(T), propName);
                    if (oldProp is not null)
                    {
                        var propertyToSet = oldProp.Name;
                        if (GetReplacementProperty(oldProp) is { } newProp)
                        {
                            propertyToSet = newProp;
                            // Two old properties with the same replacement name make this Add
                            // throw.
                            columnMaps.Add(newProp, propName);
                        }
                        var newPropInfo = DatabaseSchema.Property(typeof(TNew), propertyToSet);   
                        if (newPropInfo is not null)
                        {
                            props.Add(propName, (oldProp, newPropInfo));
                        }
                    }
                }
            }
            
            var newEntities = entities.ToArray(entity =>
            {
                var newEntity = new TNew();
                // Each entity copies only its own listed properties, so entities in one batch may
                // carry different property sets.
                foreach (var (propName, _) in entity.OriginalValueList)
                {
                    if (props.TryGetValue(propName, out var propPair))
                    {
                        propPair.newProp.Setter().Invoke(newEntity, propPair.oldProp.Getter()(entity));
                    }
                }
                
                return newEntity;
            });

            substore.Save(newEntities, auditnote);
            
            // Copy-back relies on newEntities lining up with entities by position.
            for (var i = 0; i < newEntities.Length; ++i)
            {
                var newEntity = newEntities[i];
                var entity = entities[i];
                
                foreach (var (propName, _) in newEntity.OriginalValueList)
                {
                    // A new name with no columnMaps entry is looked up as is, which finds
                    // properties that kept their name.
                    var originalPropertyName = columnMaps.GetValueOrDefault(propName) ?? propName;
                    if (props.TryGetValue(originalPropertyName, out var propPair))
                    {   
                        propPair.oldProp.Setter().Invoke(entity, propPair.newProp.Getter()(newEntity));
                    }
                }
            }
        }

        /// <summary>
        /// Deletion needs only the ID, so a blank TNew carrying that ID is passed with an empty
        /// audit note.
        /// </summary>
        protected override void OnDelete(T entity)
        {
            var substore = FindSubStore<TNew>();
            var newEntity = new TNew();
            newEntity.ID = entity.ID;
            substore.Delete(newEntity, "");
        }

        protected override void OnDelete(IEnumerable<T> entities)
        {
            var substore = FindSubStore<TNew>();
            substore.Delete(entities.Select(x =>
            {
                var newEntity = new TNew();
                newEntity.ID = x.ID;
                return newEntity;
            }), "");
        }
    }
    
    public class RequisitionStore : RenamedEntityStore<Requisition, PickingList>
    {
        public RequisitionStore()
        {
        }
    }
    
    public class RequisitionItemStore : RenamedEntityStore<RequisitionItem, PickingListItem>
    {
        public RequisitionItemStore()
        {
            // Every RequisitionLink property is mapped under both the Requisition and
            // RequisitionLink prefixes to the same PickingList path, so filters, columns and sorts
            // written either way reach the picking-list link.
            foreach (var prop in DatabaseSchema.Properties<RequisitionLink>())
            {
                AddPropertyMap($"Requisition.{prop.Name}", $"PickingList.{prop.Name}");
                AddPropertyMap($"RequisitionLink.{prop.Name}", $"PickingList.{prop.Name}");
            }
        }
    }
    
    public class RequisitionDestinationStore : RenamedEntityStore<RequisitionDestination, PickingListDestination>
    {
        public RequisitionDestinationStore()
        {
        }
    }
    
    public class RequisitionDocumentStore : RenamedEntityStore<RequisitionDocument, PickingListDocument>
    {
        public RequisitionDocumentStore()
        {
        }
    }
}
