using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;

namespace ObmeLor.Core;

public static partial class CoreUtils
{
    #region Property paths

    /// <summary>
    /// The member path of an expression, so x => x.Customer.Name gives "Customer.Name". Casts are
    /// skipped, and a custom property, read as x.UserProperties["Key"], gives its key.
    /// </summary>
    public static string GetFullPropertyName(this Expression expression, string separator = ".")
    {
        var parts = new List<string>();
        Expression? current = expression;
        while (current != null)
        {
            switch (current)
            {
                case LambdaExpression lambda:
                    current = lambda.Body;
                    break;
                case UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked or ExpressionType.TypeAs } unary:
                    current = unary.Operand;
                    break;
                case MemberExpression member:
                    parts.Insert(0, member.Member.Name);
                    current = member.Expression;
                    break;
                case IndexExpression { Arguments: [ConstantExpression { Value: string key }], Object: MemberExpression owner }:
                    parts.Insert(0, key);
                    current = owner.Expression;
                    break;
                default:
                    current = null;
                    break;
            }
        }
        return string.Join(separator, parts);
    }

    public static string GetFullPropertyName<T, TType>(this Expression<Func<T, TType>> expression, string separator = ".") =>
        GetFullPropertyName((Expression)expression, separator);

    public static string GetFullPropertyName<T>(this Expression<Func<T, object>> expression, string separator = ".") =>
        GetFullPropertyName((Expression)expression, separator);

    /// <summary>
    /// Lets an object name its own property: item.GetFullPropertyName(x => x.UnitCost, ".").
    /// </summary>
    public static string GetFullPropertyName<T, TType>(this T item, Expression<Func<T, TType>> expression, string separator = ".") =>
        GetFullPropertyName((Expression)expression, separator);

    /// <summary>
    /// The public instance property of that name, searched from the type up through its bases, so
    /// a property hidden with 'new' gives the most derived one.
    /// </summary>
    private static PropertyInfo? FindProperty(Type type, string name)
    {
        for (Type? t = type; t != null; t = t.BaseType)
            if (t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) is { } property)
                return property;
        return null;
    }

    public static bool TryGetProperty(Type type, string path, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PropertyInfo? property)
    {
        property = null;
        foreach (var part in path.Split('.'))
        {
            property = FindProperty(type, part);
            if (property == null)
                return false;
            type = property.PropertyType;
        }
        return property != null;
    }

    public static bool TryGetProperty<T>(string path, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PropertyInfo? property) =>
        TryGetProperty(typeof(T), path, out property);

    /// <summary>
    /// The property at the end of a dotted path; throws if the path does not lead to one.
    /// </summary>
    public static PropertyInfo GetProperty(Type type, string path) =>
        TryGetProperty(type, path, out var property) ? property : throw new DatabaseSchema.PropertyNotFoundException(type, path);

    /// <summary>
    /// Follows a dotted path from the object. Null part way gives null; a name that is no
    /// property of the class is read as a custom property through the schema.
    /// </summary>
    public static object? GetPropertyValue(this object item, string path)
    {
        object? value = item;
        foreach (var part in path.Split('.'))
        {
            if (value == null)
                return null;
            var property = FindProperty(value.GetType(), part);
            if (property == null)
                return DatabaseSchema.Property(item.GetType(), path)?.Getter()?.Invoke(item);
            value = property.GetValue(value);
        }
        return value;
    }

    /// <summary>
    /// Sets the property at the end of a dotted path, without converting the value; null gives a
    /// value-type property its default. A name that is no writable property of the class is set as
    /// a custom property through the schema.
    /// </summary>
    public static void SetPropertyValue(this object item, string path, object? value)
    {
        var parts = path.Split('.');
        object? target = item;
        for (var i = 0; i < parts.Length - 1 && target != null; i++)
            target = FindProperty(target.GetType(), parts[i])?.GetValue(target);
        var property = target == null ? null : FindProperty(target.GetType(), parts[^1]);
        if (property is { CanWrite: true })
            property.SetValue(target, value);
        else
            DatabaseSchema.Property(item.GetType(), path)?.Setter()?.Invoke(item, value!);
    }

    /// <summary>
    /// The public properties of the type that pass the predicate, keyed by name. With recursive,
    /// the properties of links and enclosed entities are listed in their place under dotted
    /// names such as "Customer.ID".
    /// </summary>
    public static Dictionary<string, PropertyInfo> PropertyList(this Type type, Func<PropertyInfo, bool> predicate, bool recursive = false)
    {
        var result = new Dictionary<string, PropertyInfo>();
        AddProperties(type, predicate, recursive, "", result);
        return result;
    }

    private static void AddProperties(Type type, Func<PropertyInfo, bool> predicate, bool recursive, string prefix, Dictionary<string, PropertyInfo> result)
    {
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => x.GetIndexParameters().Length == 0 && predicate(x)))
        {
            if (recursive && (property.PropertyType.HasInterface<IEntityLink>() || property.PropertyType.HasInterface<IEnclosedEntity>()))
                AddProperties(property.PropertyType, predicate, true, prefix + property.Name + ".", result);
            else
                result.TryAdd(prefix + property.Name, property);
        }
    }

    public static Dictionary<string, PropertyInfo> PropertyInfoList(Type type, Func<PropertyInfo, bool> predicate, bool recursive = false) =>
        PropertyList(type, predicate, recursive);

    /// <summary>
    /// The decimal editor sequence of a property, or 0 if the type has no such property.
    /// </summary>
    public static decimal GetPropertySequence(this Type type, string column) =>
        DatabaseSchema.Property(type, column)?.PropertySequence() ?? 0M;

    #endregion

    #region Expressions

    private static Expression MemberPath(Expression root, string path) =>
        string.IsNullOrEmpty(path) ? root : path.Split('.').Aggregate(root, Expression.PropertyOrField);

    /// <summary>
    /// x.Path on a parameter x of the type; an empty path gives x itself.
    /// </summary>
    public static Expression CreateMemberExpression(Type type, string path) => MemberPath(Expression.Parameter(type, "x"), path);

    public static Expression GetMemberExpression(Type type, string path) => CreateMemberExpression(type, path);

    /// <summary>
    /// x.Property[key] on a parameter x of the type, as a custom property is read.
    /// </summary>
    public static Expression CreateIndexExpression(Type type, string property, string key) =>
        Expression.Property(Expression.Property(Expression.Parameter(type, "x"), property), "Item", Expression.Constant(key));

    /// <summary>
    /// The lambda x => x.Path from the type to the result type, cast when the member's type
    /// differs.
    /// </summary>
    public static LambdaExpression GetPropertyExpression(Type type, string path, Type resultType)
    {
        var parameter = Expression.Parameter(type, "x");
        var body = MemberPath(parameter, path);
        if (body.Type != resultType)
            body = Expression.Convert(body, resultType);
        return Expression.Lambda(typeof(Func<,>).MakeGenericType(type, resultType), body, parameter);
    }

    public static Expression<Func<T, TType>> GetPropertyExpression<T, TType>(string path) =>
        (Expression<Func<T, TType>>)GetPropertyExpression(typeof(T), path, typeof(TType));

    public static Expression<Func<T, object>> GetPropertyExpression<T>(string path) => GetPropertyExpression<T, object>(path);

    public static Expression<Func<T, TType>> CreateLambdaExpression<T, TType>(string path) => GetPropertyExpression<T, TType>(path);

    public static Expression<Func<T, object>> CreateLambdaExpression<T>(string path) => GetPropertyExpression<T>(path);

    /// <summary>
    /// The body of a lambda with casts removed, e.g. x.Customer.Name for x => (object)x.Customer.Name.
    /// </summary>
    public static Expression ExtractMemberExpression(Expression expression)
    {
        while (true)
        {
            switch (expression)
            {
                case LambdaExpression lambda:
                    expression = lambda.Body;
                    break;
                case UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked or ExpressionType.TypeAs } unary:
                    expression = unary.Operand;
                    break;
                default:
                    return expression;
            }
        }
    }

    public static bool TryFindMemberExpression(this Expression expression, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out MemberExpression? member)
    {
        member = ExtractMemberExpression(expression) as MemberExpression;
        return member != null;
    }

    public static PropertyInfo GetPropertyFromExpression<T, TType>(Expression<Func<T, TType>> expression) =>
        (ExtractMemberExpression(expression) as MemberExpression)?.Member as PropertyInfo
        ?? throw new ArgumentException($"{expression} does not name a property");

    /// <summary>
    /// The lambda text, e.g. "x => x.Customer.Name".
    /// </summary>
    public static string ExpressionToString(Expression expression) => expression.ToString();

    /// <summary>
    /// The property path of an expression on the type ("" for the whole record). With full, a JSON
    /// tree {"Type": entity name, "Member": path} that StringToExpression reads back without being
    /// told the type.
    /// </summary>
    public static string ExpressionToString(Type type, Expression expression, bool full = false)
    {
        var path = GetFullPropertyName(expression);
        return full ? JsonSerializer.Serialize(new Dictionary<string, string> { ["Type"] = EntityName(type), ["Member"] = path }) : path;
    }

    /// <summary>
    /// Rebuilds the member expression from a JSON tree written by ExpressionToString with full.
    /// </summary>
    public static Expression StringToExpression(string text)
    {
        var tree = JsonSerializer.Deserialize<Dictionary<string, string>>(text)
                   ?? throw new ArgumentException($"'{text}' is no serialized expression");
        var type = GetEntity(tree["Type"]) ?? throw new ArgumentException($"Unknown type {tree["Type"]}");
        return CreateMemberExpression(type, tree["Member"]);
    }

    /// <summary>
    /// Writes a non-zero marker byte, which tells a serialized expression from a zero-marked plain
    /// property name, then the expression as ExpressionToString gives it.
    /// </summary>
    public static void SerialiseExpression(CoreBinaryWriter writer, Type type, Expression expression, bool full)
    {
        writer.Write((byte)1);
        writer.Write(ExpressionToString(type, expression, full));
    }

    /// <summary>
    /// Reads what SerialiseExpression wrote; a caller that has already read the marker byte passes
    /// it in.
    /// </summary>
    public static Expression DeserialiseExpression(CoreBinaryReader reader, Type type, byte? marker = null)
    {
        if (marker == null)
            reader.ReadByte();
        var text = reader.ReadString();
        return text.StartsWith('{') ? StringToExpression(text) : CreateMemberExpression(type, text);
    }

    #endregion

    #region Columns and values

    /// <summary>
    /// The given columns, or when there are none every column of the type that is stored or
    /// calculated, leaving out [DoNotPersist] properties, which no table holds.
    /// </summary>
    public static IColumns GetColumns(Type type, IColumns? columns = null) =>
        columns ?? Columns.None(type).Add(Columns.All(type).ColumnNames().Where(x => DatabaseSchema.Property(type, x)?.IsPersistable != false));

    public static Columns<T> GetColumns<T>(this Columns<T>? columns) =>
        columns ?? Columns.None<T>().Add(Columns.All<T>().ColumnNames().Where(x => DatabaseSchema.Property(typeof(T), x)?.IsPersistable != false));

    /// <summary>
    /// The names of the type's schema properties, leaving out link and enclosed parents, that pass
    /// the predicate.
    /// </summary>
    public static IEnumerable<string> GetColumnNames(Type type, Func<IProperty, bool>? predicate = null) =>
        DatabaseSchema.Properties(type).Where(x => predicate?.Invoke(x) ?? true).Select(x => x.Name);

    /// <summary>
    /// The value of each property of the item, by name; a null link part way gives null.
    /// </summary>
    public static Dictionary<string, object?> GetValues(object item, IEnumerable<IProperty> properties) =>
        properties.ToDictionary(x => x.Name, x => x.NullSafeGetter()?.Invoke(item));

    /// <summary>
    /// Records in changes each value of after that differs from before.
    /// </summary>
    public static void MergeChanges(Dictionary<string, object?> before, Dictionary<string, object?> after, Dictionary<string, object?> changes)
    {
        foreach (var (name, value) in after)
            if (BaseObjectExtensions.HasChanged(before.GetValueOrDefault(name), value))
                changes[name] = value;
    }

    /// <summary>
    /// Runs the action and records in changes every schema property of the item that it altered.
    /// </summary>
    public static void MonitorChanges(this object item, Action action, Dictionary<string, object?> changes)
    {
        var properties = DatabaseSchema.Properties(item.GetType()).ToArray();
        var before = GetValues(item, properties);
        action();
        MergeChanges(before, GetValues(item, properties), changes);
    }

    #endregion

    #region Links

    /// <summary>
    /// The link's ID, or null when the link in the row is empty or its target deleted.
    /// </summary>
    public static Guid? EntityLinkID<T, TLink>(this CoreRow row, Expression<Func<T, TLink>> expression) where TLink : IEntityLink =>
        Entity.EntityLinkID(expression, row);

    public static bool IsEntityLinkValid<T, TLink>(this CoreRow row, Expression<Func<T, TLink>> expression) where TLink : IEntityLink =>
        EntityLinkID(row, expression) != null;

    /// <summary>
    /// Turns a filter on a link into one on its ID: the given ID, or any non-empty ID when none is
    /// given (Guid.Empty).
    /// </summary>
    public static Filter<T> LinkValid<T, TLink>(this FilterBuilder<T, TLink> builder, Guid id = default) where TLink : IEntityLink
    {
        builder.Filter.Property += ".ID";
        return id == Guid.Empty ? builder.Filter.IsNotEqualTo(Guid.Empty) : builder.Filter.IsEqualTo(id);
    }

    /// <summary>
    /// The opposite of LinkValid: an empty link, or one not pointing at the given ID.
    /// </summary>
    public static Filter<T> NotLinkValid<T, TLink>(this FilterBuilder<T, TLink> builder, Guid id = default) where TLink : IEntityLink
    {
        builder.Filter.Property += ".ID";
        return id == Guid.Empty ? builder.Filter.IsEqualTo(Guid.Empty) : builder.Filter.IsNotEqualTo(id);
    }

    /// <summary>
    /// The link property of the type that points at the target type, preferring one that is not
    /// obsolete.
    /// </summary>
    private static IProperty? LinkProperty(Type type, Type target) =>
        DatabaseSchema.RootProperties(type)
            .Where(x => x.PropertyType.GetInterfaceDefinition(typeof(IEntityLink<>))?.GenericTypeArguments[0] == target)
            .OrderBy(x => x.IsObsolete)
            .FirstOrDefault();

    public static Type? GetOneToMany(Type type, Type one) =>
        GetInterfaces(type, typeof(IOneToMany<>)).FirstOrDefault(x => x.GenericTypeArguments[0] == one);

    public static IProperty? GetOneToManyProperty(Type type, Type one) => LinkProperty(type, one);

    public static Type? GetManyToMany(Type type, Type entity) =>
        GetInterfaces(type, typeof(IManyToMany<,>)).FirstOrDefault(x => x.GenericTypeArguments.Contains(entity));

    /// <summary>
    /// The type on the other side of a many-to-many link class from the given one.
    /// </summary>
    public static Type GetManyToManyOtherType(Type manyToMany, Type thisType)
    {
        var arguments = GetManyToMany(manyToMany, thisType)?.GenericTypeArguments
                        ?? throw new ArgumentException($"{manyToMany.Name} links no {thisType.Name}");
        return arguments[0] == thisType ? arguments[1] : arguments[0];
    }

    public static IProperty? GetManyToManyThisProperty(this Type manyToMany, Type thisType) => LinkProperty(manyToMany, thisType);

    public static IProperty? GetManyToManyOtherProperty(Type manyToMany, Type thisType) =>
        LinkProperty(manyToMany, GetManyToManyOtherType(manyToMany, thisType));

    #endregion
}
