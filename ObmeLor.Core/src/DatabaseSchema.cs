/*
 * Keeps, for each type, a sorted map from dotted property path to IProperty metadata. The map is
 * built lazily by reflection on first lookup, and custom properties can extend or trim it.
 * CheckPropertiesInternal gates every lookup and builds the map when the cached entry holds no
 * StandardProperty. The build walks public instance properties, recursing into link, enclosed and
 * editor types under a "Name." prefix, and records nested object properties per declaring type for
 * InitializeSubObjects and GetSubObjects. Name lookups fall back along the base type chain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using ObmeLor.Clients;

namespace ObmeLor.Core
{

    public static class DatabaseSchema
    {

        /// <summary>
        /// Not readonly so Clear can swap the whole cache; each value is immutable and replaced as
        /// a unit, never edited in place.
        /// </summary>
        private static ConcurrentDictionary<Type, ImmutableSortedDictionary<string, IProperty>> _properties = new ();
        /// <summary>
        /// Describes one nested object property: its type, its unprefixed name, and accessors built
        /// once from the declaring type and that name.
        /// </summary>
        private readonly struct SubObject
        {
            public readonly Type PropertyType;
            public readonly string Name;
            public readonly Action<object, object> Setter;
            public readonly Func<object, object> Getter;

            public SubObject(Type objectType, Type propertyType, string name)
            {
                PropertyType = propertyType;
                Name = name;
                Setter = Expressions.Setter(objectType, name);
                Getter = Expressions.Getter(objectType, name);
            }
        }

        /// <summary>
        /// Keyed by the type scanned at each level of the registration walk, so nested types get
        /// their own entries, not only the root type; Clear leaves this cache intact.
        /// </summary>
        private static ConcurrentDictionary<Type, ImmutableList<SubObject>> _subObjects { get; } = new();

        /// <summary>
        /// Registration fills _subObjects as a side effect, so it runs first; the result is null
        /// only when no entry was ever recorded for the type, for example when its registration
        /// threw and was logged.
        /// </summary>
        private static IReadOnlyCollection<SubObject> GetSubObjectDefs(Type t)
        {
            CheckPropertiesInternal(t);
            return _subObjects.GetValueOrDefault(t);
        }

        /// <summary>
        /// Lazy iterator over the current values; a sub-object property that is null or not a
        /// BaseObject is skipped.
        /// </summary>
        public static IEnumerable<BaseObject> GetSubObjects(BaseObject obj)
        {
            var defs = GetSubObjectDefs(obj.GetType());
            if (defs is null)
                yield break;
            foreach (var def in defs)
            {
                if (def.Getter(obj) is BaseObject o)
                    yield return o;
            }
        }

        /// <summary>
        /// Every recorded property gets a fresh instance, replacing any existing value, and is then
        /// linked back to obj using its bare property name as the path. Each recorded type needs a
        /// parameterless constructor and must implement ISubObject for the linking calls to
        /// succeed.
        /// </summary>
        public static void InitializeSubObjects(BaseObject obj)
        {
            var subObjects = GetSubObjectDefs(obj.GetType());
            if (subObjects is null)
                return;
            foreach (var def in subObjects)
            {
                var o = Activator.CreateInstance(def.PropertyType) as ISubObject;
                def.Setter(obj, o);
                o.SetLinkedParent(obj);
                o.SetLinkedPath(def.Name);
            }
        }

        /// <summary>
        /// Merges into the existing list and skips type-and-name pairs already present, so repeated
        /// scans of a type add nothing twice; e.g. existing (Address, "Home") plus incoming
        /// (Address, "Home") and (Link, "Owner") appends only Owner.
        /// </summary>
        private static void RegisterSubObjects(Type objectType, IEnumerable<Tuple<Type, string>> objects)
        {
            if(!_subObjects.TryGetValue(objectType,  out var subObjects))
                subObjects = ImmutableList<SubObject>.Empty;
            _subObjects[objectType] =
                subObjects.AddRange(objects.Where(x => !subObjects.Any(y => x.Item1 == y.PropertyType && x.Item2 == y.Name)).Select(x => new SubObject(objectType, x.Item1, x.Item2)));
        }

        /// <summary>
        /// Only the property cache is dropped; the next lookup for any type rebuilds from
        /// reflection.
        /// </summary>
        public static void Clear()
        {
            _properties = new ConcurrentDictionary<Type, ImmutableSortedDictionary<string, IProperty>>();
        }

        /// <summary>
        /// Precedence: an Obsolete property gets a NullEditor, then the first BaseEditor attribute
        /// on the property, then the default editor for its type.
        /// </summary>
        private static BaseEditor GetEditor(PropertyInfo prop)
        {
            // First, check the Obsolete attribute
            if (prop.GetCustomAttribute<System.ObsoleteAttribute>(true) != null)
            {
                return new NullEditor();
            }

            BaseEditor editor = prop.GetCustomAttributes<BaseEditor>(true).FirstOrDefault() ??
                                EditorUtils.GetEditor(prop.PropertyType);

            if (editor != null && !prop.CanWrite  && !prop.PropertyType.HasInterface<ISubObject>())
            {
                // Cloned before being disabled so the shared editor returned by the attribute or
                // type lookup is not altered for other properties.
                editor = editor.CloneEditor();
                editor.Editable = EditableUtils.Combine(editor.Editable, Editable.Disabled);
            }
            return editor;
        }

        /// <summary>
        /// Serialises the copy-merge-replace in the bulk RegisterProperties overload so concurrent
        /// merges for one type do not drop each other's entries.
        /// </summary>
        private static readonly Object _updatelock = new Object();

        /// <summary>
        /// master is the root type that every entry is filed under; type is the level being
        /// scanned, prefix its dotted path, and parent the enclosing entry. newProperties
        /// accumulates entries across the whole recursion. An exception is logged and swallowed,
        /// leaving the entries gathered so far and skipping sub-object recording for that level.
        /// </summary>
        private static void RegisterProperties(Type master, Type type, string prefix, StandardProperty parent, Dictionary<string, IProperty> newProperties)            
        {
            try
            {
                // Interface-typed properties and those declared on BaseObject itself are never
                // registered.
                var cols = type.PropertyList(x => !x.PropertyType.IsInterface && x.DeclaringType != typeof(BaseObject)).Values;

                List<Tuple<Type, string>> subObjects = new List<Tuple<Type, string>>();

                foreach (var prop in cols)
                {
                    var name = prefix + prop.Name;
                    // A path already collected is skipped, so the first property reaching a given
                    // name wins.
                    if (newProperties.ContainsKey(name))
                        continue;


                    var getMethod = prop.GetGetMethod();

                    // Only public instance getters qualify; properties with no getter, a
                    // non-public getter or a static one are ignored.
                    if (getMethod is not {IsPublic: true, IsStatic: false})
                        continue;

                    BaseEditor editor;

                    // A parent whose editor is a NullEditor, such as an obsolete one, hands that
                    // editor to every child, so the whole branch stays hidden.
                    if (parent is {HasEditor: true} and {Editor: NullEditor})
                        editor = parent.Editor;
                    else
                        editor = GetEditor(prop);


                    // Lookups inside nested properties still refer to the root type, not the
                    // nested one.
                    if (editor is DataLookupEditor dataLookupEditor)
                        dataLookupEditor.ParentType = master;


                    var captionAttr = prop.GetCustomAttribute<Caption>();
                    var newCaption = captionAttr != null ? captionAttr.Text : prop.Name;
                    var includePath = captionAttr == null || captionAttr.IncludePath;

                    // Caption example: parent "Delivery" and property Street with no Caption
                    // attribute gives "Delivery Street"; Caption("Road") with IncludePath off
                    // gives "Road"; a blank caption keeps the parent caption unchanged.
                    var parentCaption = parent?.Caption ?? string.Empty;

                    if (!String.IsNullOrWhiteSpace(newCaption))
                    {
                        if(!String.IsNullOrWhiteSpace(parentCaption) && includePath)
                            parentCaption += " " + newCaption;
                        else
                            parentCaption = newCaption;
                    }


                    // Page and sequence are inherited from the parent. An EditorSequence attribute
                    // always overrides the sequence but sets the page only when none was
                    // inherited; the sequence defaults to 999.
                    var page = parent?.Page;
                    var sequence = parent?.Sequence;

                    var sequenceAttr = prop.GetCustomAttribute<EditorSequence>();
                    if (sequenceAttr != null)
                    {
                        if (string.IsNullOrWhiteSpace(page))
                            page = sequenceAttr.Page;
                        sequence = sequenceAttr.Sequence;
                    }

                    // Each property gets its own clone so the page, caption and security below
                    // never leak into the shared editor or the parent's.
                    editor = editor?.Clone() as BaseEditor;
                    if (editor != null)
                    {
                        editor.Page = page;
                        editor.Caption = parentCaption;
                        editor.EditorSequence = (int)(sequence ?? 999);
                        editor.Security = prop.GetCustomAttributes<SecurityAttribute>().ToArray();
                    }

                    var commentAttr = prop.GetCustomAttribute<CommentAttribute>();
                    var comment = commentAttr?.Comment;

                    // Use the CommentAttribute if the editor does not already have a ToolTip
                    if (editor != null && editor.ToolTip.IsNullOrWhiteSpace() && !comment.IsNullOrWhiteSpace())
                    {
                        editor.ToolTip = comment;
                    }

                    bool required = false;
                    // A RequiredColumnAttribute counts only at the root or beneath a required
                    // parent; under an optional parent the child is never required.
                    if (parent == null || parent.Required)
                    {
                        var requiredColumnAttribute = prop.GetCustomAttribute<RequiredColumnAttribute>();
                        required = (requiredColumnAttribute != null);
                    }

                    LoggablePropertyAttribute loggablePropertyAttribute = null;
                    // Loggable attributes are read only at the root or beneath a loggable parent.
                    if (parent == null || parent.Loggable != null)
                    {
                        loggablePropertyAttribute = prop.GetCustomAttribute<LoggablePropertyAttribute>();
                    }

                    // Editor is never null here; HasEditor records whether a real editor was found
                    // rather than the NullEditor fallback.
                    var entry = new StandardProperty
                    {
                        _class = master,
                        Name = name,
                        PropertyType = prop.PropertyType,
                        Editor = editor ?? new NullEditor(),
                        HasEditor = editor != null,
                        Caption = parentCaption,
                        Sequence = sequence ?? 999,
                        Page = page ?? "",
                        Required = required,
                        Loggable = loggablePropertyAttribute,
                        Parent = parent,
                        Property = prop,
                        Comment = comment ?? ""
                    };

                    // Determine whether this property (or any parent) has the EditableAttribute set.  If so, then it will override the EditableAttribute (if any)
                    // set on any sub-property of the parent
                    var editableParent = entry.GetOuterParent((x) =>
                        (x as StandardProperty)?.Property.GetCustomAttribute<EditableAttribute>() != null);
                    if (editableParent != null)
                    {
                        var editableAttribute = (editableParent as StandardProperty)?.Property
                            .GetCustomAttribute<EditableAttribute>();

                        // The outer ancestor's EditableAttribute is combined instead of this
                        // property's own, so a setting on an enclosing property governs its whole
                        // subtree.
                        entry.Editor.Editable =
                            EditableUtils.Combine(entry.Editor.Editable, editableAttribute.Editable);
                    }
                    else
                    {
                        var editableAttribute = prop.GetCustomAttribute<EditableAttribute>();

                        if (editableAttribute != null)
                        {
                            entry.Editor.Editable = EditableUtils.Combine(entry.Editor.Editable, editableAttribute.Editable);
                        }
                    }

                    // Link and enclosed types are recorded as sub-objects unless they are also
                    // editors. All three kinds are recursed into with this entry as parent, e.g.
                    // Address with Street yields "Address.Street". Children are collected before
                    // this parent entry is added.
                    var bHasLink = prop.PropertyType.HasInterface<IEntityLink>();
                    var bEnclosed = prop.PropertyType.HasInterface<IEnclosedEntity>();
                    var bEditor = prop.PropertyType.HasInterface<IBaseEditor>();

                    if ((bHasLink || bEnclosed) && !bEditor)
                        subObjects.Add(new Tuple<Type, string>(prop.PropertyType, prop.Name));

                    if (bHasLink || bEnclosed || bEditor)
                        RegisterProperties(master, prop.PropertyType, name + ".", entry, newProperties);

                    newProperties.Add(entry.Name, entry);
                }

                // Recorded under the type scanned at this level, with unprefixed names, which is
                // what GetSubObjectDefs looks up by the object's runtime type.
                RegisterSubObjects(type, subObjects);
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "",
                    $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// An empty scan stores nothing, so a type with no registerable properties is scanned again
        /// on each lookup.
        /// </summary>
        private static void RegisterProperties(Type type)
        {
            var newProperties = new Dictionary<string, IProperty>();

            RegisterProperties(type, type, "", null, newProperties); 

            if (newProperties.Count > 0)
                RegisterProperties(type, newProperties.Values);

        }

        
        /// <summary>
        /// Value types get their default instance (int gives 0), string gives "", and every other
        /// reference type gives null.
        /// </summary>
        public static object DefaultValue(Type type)
        {
            if (type.IsValueType)
                return Activator.CreateInstance(type);
            
            if (type.Equals(typeof(string)))
                return "";
            
            return null;
        }


        /// <summary>
        /// Copy-merge under the lock: incoming entries overwrite same-named ones, and entries not
        /// mentioned, such as loaded custom properties, survive a rebuild.
        /// </summary>
        private static void RegisterProperties(Type master, IEnumerable<IProperty> toAdd)
        {
            lock (_updatelock)
            {
                if (!_properties.TryGetValue(master, out var properties))
                    properties = ImmutableSortedDictionary<string, IProperty>.Empty;
                var updateDict = properties.ToDictionary(x => x.Key, x => x.Value);
                foreach (var property in toAdd)
                {
                    updateDict[property.Name] = property;
                }
                _properties[master] =  updateDict.ToImmutableSortedDictionary();
            }
        }

        /// <summary>
        /// Names that are absent are ignored; a type with no cache entry ends up with an empty map
        /// stored.
        /// </summary>
        private static void UnregisterProperties(Type master, IEnumerable<IProperty> toRemove)
        {
            if (!_properties.TryGetValue(master, out var properties))
                properties = ImmutableSortedDictionary<string, IProperty>.Empty;
            var updateDict = properties.ToDictionary(x => x.Key, x => x.Value);
            foreach (var property in toRemove)
            {
                updateDict.Remove(property.Name);
            }
            _properties[master] = updateDict.ToImmutableSortedDictionary();
        }




        /// <summary>
        /// Adds a single entry without merging; an entry whose ClassType is null is ignored.
        /// ImmutableSortedDictionary.Add throws when the name already maps to a different value.
        /// </summary>
        public static void RegisterProperty(IProperty entry)
        {
            var type = entry.ClassType;
            if (type is null)
                return;
            if (!_properties.TryGetValue(type, out var properties))
                properties = ImmutableSortedDictionary<string, IProperty>.Empty;

            _properties[type] = properties.Add(entry.Name, entry);
        }

        /// <summary>
        /// Groups by class type and merges each group; custom properties with no class type are
        /// skipped. A later first lookup still builds the standard properties, because the cache
        /// then holds no StandardProperty.
        /// </summary>
        public static void Load(CustomProperty[] customproperties)
        {
            foreach (var custom in customproperties.GroupBy(x => x.ClassType))
            {
                if (custom.Key is null)
                    continue;
                RegisterProperties(custom.Key, custom);
            }
        }

        /// <summary>
        /// Removes custom properties by name, grouped by class type; entries with no class type are
        /// skipped.
        /// </summary>
        public static void Unload(CustomProperty[] customProperties)
        {
            foreach (var custom in customProperties.GroupBy(x => x.ClassType))
            {
                if (custom.Key is null)
                    continue;
                UnregisterProperties(custom.Key, custom);
            }
        }

        /// <summary>
        /// Carries the type and the requested name so callers can report which lookup failed.
        /// </summary>
        public class PropertyNotFoundException : Exception
        {
            public Type Type { get; set; }
            public string Property { get; set; }

            public PropertyNotFoundException(Type T, string property) : base("Property '" + property + "' not found on type " + T.FullName)
            {
                Type = T;
                Property = property;
            }
        
        }

        /// <summary>
        /// Builds when the cache entry is missing or holds only non-standard entries, such as
        /// loaded custom properties. Returns null after logging when the check throws.
        /// </summary>
        private static ImmutableSortedDictionary<string, IProperty> CheckPropertiesInternal(Type type)
        {
            try
            {
                var test = _properties.GetValueOrDefault(type);
                
                if (!(test?.Any(x => x.Value is StandardProperty) ?? false))
                {
                    RegisterProperties(type);
                    return _properties.GetValueOrDefault(type);
                }
                return test;
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "",
                    $"Error Checking Properties for Type: {CoreUtils.EntityName(type)}\n{e.Message}\n{e.StackTrace}");
                return null;
            }
        }

        public static void CheckProperties(Type type)
        {
            CheckPropertiesInternal(type);
        }

        /// <summary>
        /// A failed or empty check yields an empty sequence rather than null.
        /// </summary>
        private static IEnumerable<IProperty> PropertiesInternal(Type type)
        {
            return CheckPropertiesInternal(type)?.Values ?? Enumerable.Empty<IProperty>();
        }

        public static IEnumerable<IProperty> AllProperties(Type type)
        {
            return PropertiesInternal(type);
        }

        /// <summary>
        /// Excludes entries that act as parents of nested paths.
        /// </summary>
        public static IEnumerable<IProperty> Properties(Type type)
        {
            return PropertiesInternal(type).Where(x => !x.IsParent);
        }

        /// <summary>
        /// Only top-level entries, those with no parent.
        /// </summary>
        public static IEnumerable<IProperty> RootProperties(Type type)
        {
            return PropertiesInternal(type).Where(x => x.Parent == null);
        }

        /// <summary>
        /// Drops parent and calculated entries. Among entries reporting a parent entity link, keeps
        /// only paths ending in ".ID" whose own parent reports no such link.
        /// </summary>
        public static IEnumerable<IProperty> LocalProperties(Type type)
        {
            return PropertiesInternal(type).Where(x => !x.IsParent
                && (!x.HasParentEntityLink() || ((x.Parent == null || !x.Parent.HasParentEntityLink()) && x.Name.EndsWith(".ID")))
                && !x.IsCalculated);
        }

        public static IEnumerable<IProperty> Properties<T>() => Properties(typeof(T));
        
        /// <summary>
        /// Walks the base type chain when the name is missing, stopping where BaseType is null;
        /// each step may trigger a registration scan for that base type.
        /// </summary>
        public static IProperty Property(Type type, string name)
        {
            var result = CheckPropertiesInternal(type)?.GetValueOrDefault(name);
            if (result == null && type.BaseType != null)
                result = DatabaseSchema.Property(type.BaseType, name);
            return result;
        }

        /// <summary>
        /// The expression is turned into a dotted path such as "Address.Street" before the lookup.
        /// </summary>
        public static IProperty Property<T>(Type type, Expression<Func<T, object>> expression) => Property(type, expression.GetFullPropertyName(@"."));

        public static IProperty Property<T>(Expression<Func<T, object>> expression) => Property(typeof(T), expression.GetFullPropertyName(@"."));
        public static IProperty Property<T, TType>(Expression<Func<T, TType>> expression) => Property(typeof(T), expression.GetFullPropertyName(@"."));

        /// <summary>
        /// Strict variants use the same lookup but throw PropertyNotFoundException instead of
        /// returning null.
        /// </summary>
        public static IProperty PropertyStrict(Type type, string name) => Property(type, name) ?? throw new PropertyNotFoundException(type, name);
        public static IProperty PropertyStrict<T>(Type type, Expression<Func<T, object>> expression) => Property<T>(type, expression) ?? throw new PropertyNotFoundException(type, expression.GetFullPropertyName(@"."));
        public static IProperty PropertyStrict<T>(Expression<Func<T, object>> expression) => Property<T>(expression) ?? throw new PropertyNotFoundException(typeof(T), expression.GetFullPropertyName(@"."));

        public static IProperty PropertyStrict<T, TType>(Expression<Func<T, TType>> expression) => Property<T, TType>(expression) ?? throw new PropertyNotFoundException(typeof(T), expression.GetFullPropertyName(@"."));

    }
}
