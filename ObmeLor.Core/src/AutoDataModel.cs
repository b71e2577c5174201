/*
 * Builds a data model for entity type T by finding its related tables through reflection and
 * registering them on the base model. On the first construction for a given T, it scans
 * one-to-many link types, T's own entity-link properties and many-to-many link types. For each one
 * it stores a closed generic AddChildTable or AddLookupTable method, two ID key expressions and a
 * table alias in static lists. Every construction, the first included, then replays those stored
 * calls on the new instance in a fixed order: children, lookups, many-to-many children, then the
 * partner lookups of those link types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace ObmeLor.Core
{
    public class AutoDataModel<T> : DataModel<T> where T : Entity, IPersistent, IRemotable, new()
    {
        /// <summary>
        /// Static fields of a generic class exist once per closed type, so discovery runs once for
        /// each T; the flag is set only after all four lists are filled.
        /// </summary>
        private static bool _loaded = false;
        /// <summary>
        /// Each entry holds the closed method, the parent key expression, the child key expression,
        /// the columns to load, and an alias made of the parent table name and the child table name
        /// joined by an underscore.
        /// </summary>
        private static readonly List<Tuple<MethodInfo, Expression, Expression, IColumns,
            string>> children = new();

        /// <summary>
        /// Lookup entries carry no column set; the last item is the alias.
        /// </summary>
        private static readonly List<Tuple<MethodInfo, Expression, Expression, string>> lookups = new();

        private static readonly List<Tuple<MethodInfo, Expression, Expression, IColumns,
            string>> manyToManys0 = new();

        /// <summary>
        /// Entries for the partner side of a many-to-many link: the fourth item is the link table's
        /// alias and the fifth is that alias extended with the partner's table name.
        /// </summary>
        private static readonly List<Tuple<MethodInfo, Expression, Expression, string,
            string>> manyToManys1 = new();

        private readonly List<Tuple<Type, string, bool>> _childtables = new();

        public AutoDataModel(Filter<T> filter, Columns<T> modelColumns, SortOrder<T> sort) : base(filter, modelColumns, sort)
        {
            var tablename = TableName<T>();

            if (_loaded == false)
            {
                // Candidates implement IOneToMany with T as the first argument and are not marked
                // ISkipLoad; ordering by name keeps the registration order stable.
                var types = _AutoDataModel.GetOneOrManyToManyTypes().Where(x => CoreUtils.GetInterfaces(x, typeof(IOneToMany<>)).Any(a => a.GenericTypeArguments[0] == typeof(T)) && !CoreUtils.HasInterface<ISkipLoad>(x)).OrderBy(x=>x.Name);

                // Looked up on the runtime type, and only the first generic method with that name
                // is used.
                var AddChildTable = GetType().GetMethods().Where(x => string.Equals(x.Name, "AddChildTable") && x.IsGenericMethod).FirstOrDefault();
                var AddLookupTable = GetType().GetMethods().Where(x => string.Equals(x.Name, "AddLookupTable") && x.IsGenericMethod).FirstOrDefault();

                foreach (var type in types)
                {
                    var gen = AddChildTable.MakeGenericMethod(typeof(T), type);

                    Expression expr1 = CoreUtils.GetPropertyExpression(typeof(T), "ID", typeof(object));

                    // The child's join property is the first non-obsolete entity-link property
                    // whose first inherited generic argument is T.
                    var prop = type.GetProperties().FirstOrDefault(x => CoreUtils.Contains(x.PropertyType.GetInterfaces(), typeof(IEntityLink)) && x.CustomAttributes.Any(y=>y.AttributeType == typeof(ObsoleteAttribute)) == false && CoreUtils.GetInheritedGenericTypeArguments(x.PropertyType).FirstOrDefault() == typeof(T));

                    Expression expr2 = CoreUtils.GetPropertyExpression(type, prop.Name + ".ID", typeof(object));
                    var columns = ObmeLor.Core.Columns.None(type);
                    // Columns start empty and take every non-obsolete schema property except those
                    // under the link back to T; of that link, only its ID is added back.
                    foreach (var s in DatabaseSchema.Properties(type).Where(x =>
                        x.GetOuterParent(a=>a.IsEntityLink)?.Name != prop.Name && x.IsObsolete == false))
                    {
                        columns.Add(s);
                    }

                    columns.Add(prop.Name + ".ID");

                    // Example: if T's table is Order and the child table is OrderLine, the alias
                    // is Order_OrderLine.
                    children.Add(new(gen, expr1, expr2, columns, tablename + "_" + DataModel.TableName(type)));
                }

                // Lookup candidates are T's non-obsolete properties whose type implements
                // IEntityLink<>.
                var _lookuptypes =
                    typeof(T).GetProperties().Where(x => x.PropertyType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntityLink<>))
                                                         && x.CustomAttributes.Any(y=>y.AttributeType == typeof(ObsoleteAttribute)) == false);
                foreach (var _type in _lookuptypes)
                {
                    // The target is that interface's generic argument; targets marked ISkipLoad
                    // are skipped.
                    var type = _type.PropertyType.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntityLink<>)).FirstOrDefault().GenericTypeArguments[0];
                    if (typeof(ISkipLoad).IsAssignableFrom(type)) continue;

                    var gen = AddLookupTable.MakeGenericMethod(typeof(T), type);

                    // The join runs from T's link ID to the target's ID, the reverse of the child
                    // case.
                    Expression expr1 = CoreUtils.GetPropertyExpression(typeof(T), _type.Name + ".ID", typeof(object));
                    Expression expr2 = CoreUtils.GetPropertyExpression(type, "ID", typeof(object));
                    
                    // A DataModelTableNameAttribute on the property replaces the target's table
                    // name, so TableName "Customer2" gives Order_Customer2.
                    var _table = _type.GetCustomAttribute<DataModelTableNameAttribute>()?.TableName ?? DataModel.TableName(type);
                    
                    lookups.Add(new(gen, expr1, expr2, tablename + "_" + _table));
                }

                // A link type qualifies when T is either of its generic arguments; these are
                // ordered by entity name rather than type name.
                var manyTypes = _AutoDataModel.GetOneOrManyToManyTypes().Where(x => CoreUtils.GetInterfaces(x, typeof(IManyToMany<,>)).Any(a => CoreUtils.Contains(a.GenericTypeArguments, typeof(T)))).OrderBy(x=>CoreUtils.EntityName(x));
                foreach (var type in manyTypes)
                {
                    var gen = AddChildTable.MakeGenericMethod(typeof(T), type);

                    Expression expr1 = CoreUtils.GetPropertyExpression(typeof(T), "ID", typeof(object));
                    var prop = type.GetProperties().FirstOrDefault(x => CoreUtils.Contains(x.PropertyType.GetInterfaces(), typeof(IEntityLink)) && x.CustomAttributes.Any(y=>y.AttributeType == typeof(ObsoleteAttribute)) == false && CoreUtils.GetInheritedGenericTypeArguments(x.PropertyType).FirstOrDefault() == typeof(T));
                    Expression expr2 = CoreUtils.GetPropertyExpression(type,
                        prop.Name + ".ID", typeof(object));
                    var _table = tablename + "_" + DataModel.TableName(type);
                    var columns = ObmeLor.Core.Columns.None(type);
                    // Unlike the one-to-many case, obsolete properties are not filtered out here.
                    foreach (var s in DatabaseSchema.Properties(type).Where(x =>
                        x.GetOuterParent(a=>a.IsEntityLink)?.Name != prop.Name))
                    {
                        columns.Add(s);
                    }

                    columns.Add(prop.Name + ".ID");
                    manyToManys0.Add(new(gen, expr1, expr2, columns, _table));
                    // The link type's partner is the generic argument that is not T. If both
                    // arguments are T, the partner is T itself.
                    var otherType = type.GetInterfaces().Where(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IManyToMany<,>)).FirstOrDefault().GenericTypeArguments.Where(x=>x != typeof(T)).FirstOrDefault() ?? typeof(T);
                    if (!typeof(ISkipLoad).IsAssignableFrom(otherType))
                    {
                        // The partner lookup uses the link type as its parent, not T.
                        gen = AddLookupTable.MakeGenericMethod(type, otherType);
                        // The partner property must differ from the one already linking to T, so a
                        // link whose arguments are both T picks its second link property.
                        prop = type.GetProperties().Where(x => CoreUtils.Contains(x.PropertyType.GetInterfaces(), typeof(IEntityLink)) && x.CustomAttributes.Any(y=>y.AttributeType == typeof(ObsoleteAttribute)) == false && CoreUtils.GetInheritedGenericTypeArguments(x.PropertyType).FirstOrDefault() == otherType && x.Name != prop.Name).FirstOrDefault();
                        expr1 = CoreUtils.GetPropertyExpression(type, prop.Name + ".ID", typeof(object));
                        expr2 = CoreUtils.GetPropertyExpression(otherType, "ID", typeof(object));
                        // Example: alias Order_OrderTag plus partner table Tag gives
                        // Order_OrderTag_Tag.
                        manyToManys1.Add(new(gen, expr1, expr2, _table, _table + "_" + DataModel.TableName(otherType)));
                    }
                }
                _loaded = true;
            }

            // Registrations belong to each instance while the discovery results are shared, so
            // they are replayed every time; the columns go in the fourth argument and the alias in
            // the eighth.
            foreach (var child in children)
            {
                child.Item1.Invoke(this, new object[] { child.Item2, child.Item3, null, child.Item4, null, false, null, child.Item5 });
            }
            foreach (var child in lookups)
            {
                child.Item1.Invoke(this, new object[] { child.Item2, child.Item3, null, null, null, false, null, child.Item4 });
            }
            foreach (var child in manyToManys0)
            {
                child.Item1.Invoke(this, new object[] { child.Item2, child.Item3, null, child.Item4, null, false, null, child.Item5 });
            }
            foreach (var child in manyToManys1)
            {
                // Only this group passes a seventh argument: the alias under which the matching
                // manyToManys0 entry was registered.
                child.Item1.Invoke(this, new object[] { child.Item2, child.Item3, null, null, null, false, child.Item4, child.Item5 });
            }
        }

        /// <summary>
        /// Null columns and sort order are passed on to the base constructor.
        /// </summary>
        public AutoDataModel(Filter<T> filter) : this(filter, null, null)
        {
        }

        /// <summary>
        /// Keeps only the part after the last dot of the entity name, so "Sales.Order" becomes
        /// "Order".
        /// </summary>
        public override string Name => CoreUtils.EntityName(typeof(T)).Split('.').Last();
    }
}
