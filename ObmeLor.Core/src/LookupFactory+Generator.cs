/*
 * Resolves how lookups behave for a lookup type, or for a link column on an entity, from three
 * sources: lookup definitions, lookup generators tied to a link property, and child generators
 * keyed by parent and child type. The untyped Define*, FormatLookup and OnCreateItem methods try a
 * generator first, then a definition, then fall back to defaults. Each resolution creates a fresh
 * instance. The generic overloads turn column expressions into dotted paths and cast the untyped
 * results. DoLookup and DoLookups query the server with the resolved columns and write the
 * returned values into the entity under the link's path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Clients;

namespace ObmeLor.Core
{
    public static partial class LookupFactory
    {
        /// <summary>
        /// Generator types keyed by link property, meaning the parent of the link's ID property.
        /// GetLookupGenerator reads this only when the property carries no
        /// LookupDefinitionAttribute. It reads it at call time, so a registration affects later
        /// resolutions only.
        /// </summary>
        private static readonly Dictionary<IProperty, Type> _lookupGenerators = new Dictionary<IProperty, Type>();
        /// <summary>
        /// Generator types keyed by (parent type, child type); GetChildGenerator consults it only
        /// when the child type declares no matching IChildEntityLookup interface.
        /// </summary>
        private static readonly Dictionary<Tuple<Type, Type>, Type> _childGenerators = new Dictionary<Tuple<Type, Type>, Type>();

        public static void RegisterLookupGenerator<TEntity, TLookup, TLookupLink, TGenerator>(Expression<Func<TEntity, TLookupLink>> expression)
            where TEntity : class
            where TLookup : class
            where TLookupLink : IEntityLink<TLookup>
            where TGenerator : LookupDefinitionGenerator<TLookup, TEntity>
        {
            // TGenerator is a lookup generator, it defines filters and formatting based on information in the source TEntity
            var path = CoreUtils.GetFullPropertyName(expression, ".");
            // The registry key is the parent of path + ".ID", i.e. the link property itself: x =>
            // x.Customer looks up "Customer.ID" and stores its parent. When the schema has no such
            // property, nothing is registered and no error is raised.
            if (DatabaseSchema.Property(typeof(TEntity), $"{path}.ID")?.Parent is IProperty property) {
                // TryAdd keeps the first generator registered for a property; later ones for the
                // same property are silently ignored.
                _lookupGenerators.TryAdd(property, typeof(TGenerator));
            }
        }

        /// <summary>
        /// As with lookup generators, the first registration for a given parent/child pair wins and
        /// repeats are ignored.
        /// </summary>
        public static void RegisterChildGenerator<TParent, TChild, TGenerator>()
            where TParent : class
            where TChild : class
            where TGenerator : LookupDefinitionGenerator<TChild, TParent>
        {
            // TParent/TChild corresponds to the equivalent entity types.
            _childGenerators.TryAdd(Tuple.Create(typeof(TParent), typeof(TChild)), typeof(TGenerator));
        }
        /// <summary>
        /// Finds the definition type for T and creates a new instance. An IEntityLookup&lt;,&gt;
        /// interface on T names it directly as its second type argument; otherwise the type scan
        /// supplies the class implementing ILookupDefinition&lt;T&gt;. Returns null when neither
        /// exists or when the created object is not an ILookupDefinition.
        /// </summary>
        static ILookupDefinition GetDefinition(Type T)
        {
            var source = T.GetInterfaceDefinition(typeof(IEntityLookup<,>))?.GenericTypeArguments[1];
            if (source is null){
                if (_lookupDefinitions is null) {
                    // Built on the first call that needs it, then reused; maps each lookup type to
                    // the concrete, non-generic class implementing ILookupDefinition<> for it.
                    // ToDictionary throws if two such classes target the same type.
                    _lookupDefinitions = CoreUtils.TypeList(x => !x.IsAbstract && !x.IsGenericType && x.HasInterface(typeof(ILookupDefinition<>)))
                        .Select(x => Tuple.Create(x, x.GetInterfaceDefinition(typeof(ILookupDefinition<>))))
                        .ToDictionary(
                            x => x.Item2.GenericTypeArguments[0],
                            x => x.Item1
                        );
                }
                source = _lookupDefinitions.GetValueOrDefault(T);
            }
            if (source == null) { return null; }
            return Activator.CreateInstance(source) as ILookupDefinition;
        }

        /// <summary>
        /// Returns the link property behind a column path, or null. "Customer" resolves
        /// "Customer.ID" and returns its parent, the Customer link. A column already ending in
        /// ".ID" whose parent is an entity link returns that parent directly instead of probing
        /// "Customer.ID.ID".
        /// </summary>
        private static IProperty GetLinkProperty(Type T, string column)
        {
            // Test if column itself is a link - can happen in multiple entity lookup situations.
            if (column.EndsWith(".ID"))
            {
                if (DatabaseSchema.Property(T, column) is IProperty linkProp && linkProp.Parent?.IsEntityLink == true)
                {
                    return linkProp.Parent;
                }
            }
            
            return DatabaseSchema.Property(T, column + ".ID")?.Parent;
        }

        private static ILookupDefinitionGenerator GetLookupGenerator(IProperty property)
        {
            // A LookupDefinitionAttribute on the property takes precedence over a
            // RegisterLookupGenerator entry; a null property yields no generator.
            var source = property?.GetAttribute<LookupDefinitionAttribute>()?.Generator ?? (property != null ? _lookupGenerators.GetValueOrDefault(property) : null);
            if (source is null) { return null; }
            return Activator.CreateInstance(source) as ILookupDefinitionGenerator;
        }

        public static ILookupDefinitionGenerator GetLookupGenerator(Type T, string column)
        {
            // Returns null when the column is not a link or when the link has no generator.
            return GetLookupGenerator(GetLinkProperty(T, column));
        }

        /// <summary>
        /// Get the child generator for the given entity type.
        /// </summary>
        private static ILookupDefinitionGenerator GetChildGenerator(Type TParent, Type TChild)
        {
            // TParent/TChild corresponds to the equivalent entity types.
            var source = TChild.GetInterfaces(typeof(IChildEntityLookup<,,>))
                .FirstOrDefault(x => x.GenericTypeArguments[0] == TParent && x.GenericTypeArguments[1] == TChild)
                ?.GenericTypeArguments[2] ??
                _childGenerators.GetValueOrDefault(Tuple.Create(TParent, TChild));
            // source is the third type argument of an IChildEntityLookup interface on the child
            // whose first two arguments match the pair, otherwise the registered type; null means
            // the pair has no generator.
            if (source is null) { return null; }
            return Activator.CreateInstance(source) as ILookupDefinitionGenerator;
        }

    
        /// <summary>
        /// Filter from the type's definition alone, or null when no definition exists.
        /// </summary>
        public static IFilter DefineFilter(Type TLookup)
        {
            var lookup = GetDefinition(TLookup);
            if (lookup != null) { return lookup.DefineFilter(); }
            return null;
        }

        /// <summary>
        /// Only a generator receives the items, so its filter can depend on the entities being
        /// edited. The definition's filter is the same whatever items are passed. Returns null when
        /// neither exists.
        /// </summary>
        public static IFilter DefineLookupFilter(Type TEntity, Type TLookup, string column, BaseObject[] items) 
        {
            // We always prioritise the generator, over the definition, as generators are more specific.
            var generator = GetLookupGenerator(TEntity, column);
            if (generator != null) { return generator.DefineFilter(items); }
            var lookup = GetDefinition(TLookup);
            if (lookup != null) { return lookup.DefineFilter(); }
            return null;
        }
        
        /// <summary>
        /// Same precedence as DefineLookupFilter, but the generator is chosen by the entity/lookup
        /// type pair instead of by a link column.
        /// </summary>
        public static IFilter DefineChildFilter(Type TEntity, Type TLookup, BaseObject[] items) 
        {
            // We always prioritise the generator, over the definition, as generators are more specific.
            var generator = GetChildGenerator(TEntity, TLookup);
            if (generator != null) { return generator.DefineFilter(items); }
            var lookup = GetDefinition(TLookup);
            if (lookup != null) { return lookup.DefineFilter(); }
            return null;

        }

        /// <summary>
        /// Entity columns that the generator's filter reads from the items; an empty Columns.None
        /// set when there is no generator or it defines none.
        /// </summary>
        public static IColumns DefineLookupFilterColumns(Type TEntity, string column)
        {
            var generator = GetLookupGenerator(TEntity, column);
            if (generator != null) { return generator.DefineFilterColumns() ?? Columns.None(TEntity); }
            return Columns.None(TEntity);
            
        }
        
        /// <summary>
        /// Child counterpart of DefineLookupFilterColumns, with the generator chosen by the type
        /// pair.
        /// </summary>
        public static IColumns DefineChildFilterColumns(Type TEntity, Type TLookup)
        {
            var generator = GetChildGenerator(TEntity, TLookup);
            if (generator != null) { return generator.DefineFilterColumns() ?? Columns.None(TEntity); }
            return Columns.None(TEntity);
            
        }
        
        /// <summary>
        /// Falls back to the DefaultVisible columns of the lookup type when there is no definition
        /// or when it returns null.
        /// </summary>
        public static IColumns DefineColumns(Type TLookup)
        {
            var lookup = GetDefinition(TLookup);
            if (lookup != null) { return lookup.DefineColumns() ?? Columns.Create(TLookup, ColumnTypeFlags.DefaultVisible); }
            return Columns.Create(TLookup, ColumnTypeFlags.DefaultVisible);
        }
     
        /// <summary>
        /// The result combines the lookup type's required properties, the child generator's columns
        /// and the definition's columns, added in that order.
        /// </summary>
        public static IColumns DefineChildColumns(Type TEntity, Type TLookup)
        {
            var result = Columns.None(TLookup);
        
            foreach (var x in DatabaseSchema.Properties(TLookup).Where(x => x.Required))
            {
                result.Add(x.Name);
            }
            
            // We always prioritise the generator, over the definition, as generators are more specific.
            var generator = GetChildGenerator(TEntity, TLookup);
            if (generator != null)
            {
                foreach (var x in generator.DefineColumns())
                {
                    result.Add(x);
                }
            }
            
            var lookup = GetDefinition(TLookup);
            if (lookup != null)
            {
                foreach (var x in lookup.DefineColumns())
                {
                    result.Add(x);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the columns to fetch from TLookup for a link column on TEntity, all relative to
        /// the lookup type. In order, it adds required entity properties under the link, linked
        /// properties under it, the generator's columns, then the definition's columns.
        /// </summary>
        public static IColumns DefineLookupColumns(Type TEntity, Type TLookup, string column)
        {
            var result = Columns.None(TLookup);

            var prop = GetLinkProperty(TEntity, column);
            
            if (prop != null)
            {
                var prefix = prop.Name + ".";
                foreach (var x in DatabaseSchema.Properties(TEntity).Where(x => x.Required && x.Name.StartsWith(prefix)))
                {
                    // Strips the link prefix: with link "Customer", the required entity property
                    // "Customer.Code" becomes lookup column "Code".
                    result.Add(x.Name[prefix.Length..]);
                }

                // This will cover calculated columns appropriately, such as in the Defect Report Type entity.
                foreach (var x in LinkedProperties.FindAll(TEntity).Where(x => x.Path == prop.Name || x.Path.StartsWith(prefix)))
                {
                    // y is the path below the link: a linked property with Path "Customer.Address"
                    // and Source "Street" adds "Address.Street", while one with Path "Customer"
                    // adds just its Source.
                    var y = x.Path.Length > prefix.Length ? x.Path[prefix.Length..] : "";
                    result.Add((y.IsNullOrWhiteSpace() ? "" : y + ".") + x.Source);
                }

                // This covers how SQL Column lookups normally function - 
                // where the Link (which has a Lookup defined) is defined on the Entity,
                // then can be used via the Entity Lookup.  In this case, we want to get the 
                // Lookup defined on the Property and the "columns" defined from that, rather than from
                // the type, as per TLookup.
                var generator = GetLookupGenerator(prop);
                if (generator != null)
                {
                    foreach (var x in generator.DefineColumns())
                    {
                        result.Add(x);
                    }
                }
            }
            
            // Added whether or not the column resolved to a link.
            var lookup = GetDefinition(TLookup);
            if (lookup != null)
            {
                foreach (var x in lookup.DefineColumns())
                {
                    result.Add(x);
                }
            }

            // If nothing was collected, the DefaultVisible columns of TLookup are used; otherwise
            // ID is appended, so DoLookup also copies the link's ID into the entity.
            if (result.Count == 0)
            {
                result = Columns.Create(TLookup, ColumnTypeFlags.DefaultVisible);
            }
            else
            {
                result.Add("ID");
            }
            return result;
        }

        /// <summary>
        /// Collects the columns that must be loaded for T: every required property, then, for each
        /// link ID whose immediate parent is the entity link found by GetOuterParent and carries a
        /// LookupDefinitionAttribute, the generator's columns prefixed by the link name, and
        /// finally the definition's RequiredColumns.
        /// </summary>
        public static IColumns RequiredColumns(Type T)
        {
            var result = Columns.None(T);
            var
                schema = DatabaseSchema.Properties(T);
            foreach (var x in DatabaseSchema.Properties(T))
            {
                if (x.Required)
                {
                    result.Add(x.Name);
                }
                else if (x.Name.EndsWith(".ID"))
                {
                    // Check to see if this is the ID of a lookedup link object
                    // if so, it is required, so add the required columns of the
                    // lookup.
                    var property = x.GetOuterParent(x => x.IsEntityLink);
                    if (property != null && property == x.Parent)
                    {
                        var attr = property.GetAttribute<LookupDefinitionAttribute>();
                        if (attr != null)
                        {
                            // Only the attribute's generator is used here; generators added with
                            // RegisterLookupGenerator are not consulted.
                            var handler = Activator.CreateInstance(attr.Generator) as ILookupDefinitionGenerator;
                            foreach (var col in handler.DefineColumns())
                            {
                                // E.g. link "Customer" with generator column "Code" adds
                                // "Customer.Code".
                                result.Add(property.Name + "." + col.Property);
                            }
                        }                        
                    }
                }
            }
            var definitionhandler = GetDefinition(T);
            if (definitionhandler != null)
            {
                foreach (var x in definitionhandler.RequiredColumns())
                {
                    result.Add(x);
                }
            }
            return result;            
        }

        /// <summary>
        /// Joins the remaining values with ": " in the dictionary's enumeration order. It skips
        /// null values, Guid values and keys in exclude; a null exclude excludes nothing. E.g.
        /// {Code:"A1", Name:"Acme", ID:guid} gives "A1: Acme", and no remaining values give an
        /// empty string.
        /// </summary>
        public static string DefaultFormatLookup(Dictionary<string, object> values, IEnumerable<string> exclude)
        {
            return string.Join(": ", values
                .Where(x => x.Value is not null && x.Value.GetType() != typeof(Guid))
                .Where(x => exclude == null || !exclude.Contains(x.Key))
                .Select(x => x.Value));
        }
        

        /// <summary>
        /// The type's definition does the formatting when one exists; otherwise the default join
        /// applies.
        /// </summary>
        public static string FormatLookup(Type T, Dictionary<string, object> values, IEnumerable<string> exclude = null)
        {
            var lookup = GetDefinition(T);
            if (lookup != null) { return lookup.FormatLookup(values, exclude); }
            return DefaultFormatLookup(values, exclude);
        }
        
        public static string FormatLookup(Type TEntity, Type TLookup, CoreRow row, string column)
        {
            // For lookup generators, we need to use the row itself, as some of the details
            // may depend on columns we didn't include as part of the lookup, but which
            // are pulled out as part of custom expressions.

            var generator = GetLookupGenerator(TEntity, column);
            if (generator != null) { return generator.FormatDisplay(row); }
            
            // Without a generator, the row is converted to a dictionary and formatted by the
            // lookup type's definition, with nothing excluded.
            var values = row.ToDictionary("Display");
            return FormatLookup(TLookup, values, Array.Empty<string>());
        }    
    
        /// <summary>
        /// Null when the type has no definition.
        /// </summary>
        public static ISortOrder DefineSort(Type T)
        {
            var lookup = GetDefinition(T);
            if (lookup != null) { return lookup.DefineSortOrder(); }
            return null;
        }
        
        /// <summary>
        /// An optional callback that is used when creating a new item. Currently calls the generator
        /// to loop through the lookup items and update the shared items, to ensure they are in sync.
        /// </summary>
        public static void OnCreateItem(Type TEntity, string column, BaseObject[] items, BaseObject item)
        {
            // Does nothing when the column has no lookup generator; definitions take no part.
            var generator = GetLookupGenerator(TEntity, column);
            if (generator != null) { generator.OnCreateItem(items, item); }
        }
        
        /// <summary>
        /// The generic overloads below forward to the untyped methods. Their as casts give null
        /// when the untyped result is null or not of the requested generic type.
        /// </summary>
        public static Filter<TLookup> DefineFilter<TLookup>()
        {
            return DefineFilter(typeof(TLookup)) as Filter<TLookup>;
        }

        public static Filter<TLookup> DefineChildFilter<TEntity, TLookup>(params TEntity[] items) where TEntity : BaseObject
        {
            return DefineChildFilter(typeof(TEntity), typeof(TLookup), items) as Filter<TLookup>;
        }

        public static Filter<TLookup> DefineLookupFilter<TEntity, TLookup, TLookupLink>(Expression<Func<TEntity, TLookupLink>> column, params TEntity[] items) 
            where TEntity : BaseObject
            where TLookupLink : IEntityLink<TLookup>
        {
            
            // The column expression is turned into a property path joined with ".", the same form
            // the untyped methods resolve against the schema.
            return DefineLookupFilter(typeof(TEntity), typeof(TLookup), CoreUtils.GetFullPropertyName(column, "."), items) as Filter<TLookup>;
        }
        
        public static Columns<TEntity> DefineChildFilterColumns<TEntity, TLookup>()
        {
            return DefineChildFilterColumns(typeof(TEntity), typeof(TLookup)) as Columns<TEntity>;
        }
        
        public static Columns<TEntity> DefineLookupFilterColumns<TEntity, TLookup, TLookupLink>(Expression<Func<TEntity, TLookupLink>> column)
            where TLookupLink : IEntityLink<TLookup>
        {
            return DefineLookupFilterColumns(typeof(TEntity), CoreUtils.GetFullPropertyName(column, ".")) as Columns<TEntity>;
        }
        
        public static Columns<TLookup> DefineColumns<TLookup>()
        {
            return DefineColumns(typeof(TLookup)) as Columns<TLookup>;
        }

        public static Columns<TLookup> DefineChildColumns<TEntity, TLookup>()
        {
            return DefineChildColumns(typeof(TEntity), typeof(TLookup)) as Columns<TLookup>;
        }
        
        public static Columns<TLookup> DefineLookupColumns<TEntity, TLookup, TLookupLink>(Expression<Func<TEntity, TLookupLink>> column)
            where TLookupLink : IEntityLink<TLookup>
        {
            return DefineLookupColumns(typeof(TEntity), typeof(TLookup), CoreUtils.GetFullPropertyName(column, ".")) as Columns<TLookup>;
        }

        public static Columns<TLookup> RequiredColumns<TLookup>()
        {
            return RequiredColumns(typeof(TLookup)) as Columns<TLookup>;
        }

        public static SortOrder<TLookup> DefineSort<TLookup>()
        {
            return DefineSort(typeof(TLookup)) as SortOrder<TLookup>;
        }


        public static string FormatLookup<T>(Dictionary<string, object> values, IEnumerable<string> exclude)
        {
            return FormatLookup(typeof(T), values, exclude);
        }
        
        public static string FormatLookup<TEntity, TLookup, TLookupLink>(CoreRow row, Expression<Func<TEntity, TLookupLink>> column) 
            where TLookupLink : IEntityLink<TLookup>
        {
            return FormatLookup(typeof(TEntity), typeof(TLookup), row, CoreUtils.GetFullPropertyName(column, "."));
        }
        
        /// <summary>
        /// An optional callback that is used when creating a new item. Currently calls the generator
        /// to loop through the lookup items and update the shared items, to ensure they are in sync.
        /// </summary>
        public static void OnCreateItem<TEntity, TLookup, TLookupLink>(Expression<Func<TEntity, TLookupLink>> column, TEntity[] items, TLookup item)
            where TEntity : BaseObject
            where TLookup : BaseObject
            where TLookupLink : IEntityLink<TLookup>
        {
            OnCreateItem(typeof(TEntity), CoreUtils.GetFullPropertyName(column, "."), items, item);
        }
    
        public static void DoLookup<TEntity, TLookup, TLookupLink>(TEntity entity, Expression<Func<TEntity, TLookupLink>> column, Guid lookupID)
            where TEntity : class 
            where TLookup : Entity, IRemotable, IPersistent, new()
            where TLookupLink : IEntityLink<TLookup>
        {
            // An empty ID means no link: the entity is left unchanged and no query is made.
            if (lookupID == Guid.Empty) { return; }
            var cols = DefineLookupColumns<TEntity, TLookup, TLookupLink>(column);
            // Loads only the lookup columns and takes the first row with the given ID, if any.
            var _lookupItem = Client.Query(Filter<TLookup>.Where(x => x.ID).IsEqualTo(lookupID), cols).Rows.FirstOrDefault();
            if (_lookupItem is null) {
                // A missing row is logged and the entity is left as it was.
                Logger.Send(LogType.Error, ClientFactory.UserID, $"Error in DoLookup: {typeof(TLookup).Name} with ID {lookupID} not found.");
                return; 
            }
            foreach (var x in cols)
            {
                // Each column is written under the link path: link "Customer" and column "Code"
                // set "Customer.Code" from the row's "Code" value.
                entity.SetPropertyValue(CoreUtils.GetFullPropertyName(column, ".") + "." + x.Property, _lookupItem[x.Property]);
            }
        }

        public static void DoLookups<TEntity, TLookup, TLookupLink>(IEnumerable<Tuple<TEntity, Guid>> lookups, Expression<Func<TEntity, TLookupLink>> column)
            where TEntity : class
            where TLookup : Entity, IRemotable, IPersistent, new()
            where TLookupLink : IEntityLink<TLookup>
        {
            // lookups is read twice below, once to gather IDs and once to update entities, so it
            // is turned into a list first.
            lookups = lookups.AsIList();
            // Get all of the requested guids, and find the corresponding row for each one from the server

            var lookupIDs = lookups.Select(x => x.Item2).Where(x => x != Guid.Empty).ToArray();
            // ID is added because the returned rows are keyed by it.
            var cols = DefineLookupColumns<TEntity, TLookup, TLookupLink>(column).Add(x => x.ID);
            // A single query fetches every requested row, rather than one query per entity.
            var lookupItems = Client.Query(Filter<TLookup>.Where(x => x.ID).InList(lookupIDs), cols).Rows.ToDictionary(x => x.Get<TLookup,Guid>(x => x.ID));
            
            // Now loop through each item, and update it with the lookup row data.
            foreach (var (entity, lookupID) in lookups)
            {
                // Entities with an empty ID are skipped.
                if (lookupID == Guid.Empty) { continue; }
                if (!lookupItems.TryGetValue(lookupID, out var _lookupItem))
                {
                    Logger.Send(LogType.Error, ClientFactory.UserID, $"Error in DoLookup: {typeof(TLookup).Name} with ID {lookupID} not found.");
                    // A missing row is logged and only that entity is skipped; the others are
                    // still updated.
                    continue; 
                }
                foreach (var x in cols)
                {
                    entity.SetPropertyValue(CoreUtils.GetFullPropertyName(column, ".") + "." + x.Property, _lookupItem[x.Property]);
                }
            }
        }
    }
}
