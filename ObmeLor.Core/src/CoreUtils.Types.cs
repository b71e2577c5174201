using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace ObmeLor.Core;

public static partial class CoreUtils
{
    private static bool IsOrMakes(Type type, Type definition) =>
        type == definition || (definition.IsGenericTypeDefinition && type.IsGenericType && type.GetGenericTypeDefinition() == definition);

    /// <summary>
    /// Whether the type implements the interface; an open generic definition such as
    /// IPoster&lt;,&gt; matches any of its constructed forms.
    /// </summary>
    public static bool HasInterface(this Type type, Type interfaceType) =>
        type.GetInterfaces().Any(x => IsOrMakes(x, interfaceType));

    public static bool HasInterface<T>(this Type type) => HasInterface(type, typeof(T));

    /// <summary>
    /// The interfaces of the type that are the given one or constructed from its definition.
    /// </summary>
    public static IEnumerable<Type> GetInterfaces(this Type type, Type interfaceType) =>
        type.GetInterfaces().Where(x => IsOrMakes(x, interfaceType));

    /// <summary>
    /// The first interface of the type constructed from the definition, e.g. IEntityLink&lt;Job&gt;
    /// for typeof(IEntityLink&lt;&gt;); null if it has none.
    /// </summary>
    public static Type? GetInterfaceDefinition(this Type type, Type definition) =>
        GetInterfaces(type, definition).FirstOrDefault();

    /// <summary>
    /// The type itself or the first of its base classes constructed from the definition; null if
    /// there is none.
    /// </summary>
    public static Type? GetSuperclassDefinition(this Type type, Type definition)
    {
        for (Type? t = type; t != null; t = t.BaseType)
            if (IsOrMakes(t, definition))
                return t;
        return null;
    }

    public static bool IsSubclassOfRawGeneric(this Type type, Type generic) => GetSuperclassDefinition(type, generic) != null;

    /// <summary>
    /// The type arguments of the nearest generic class in the type's ancestry, so
    /// JobLink : EntityLink&lt;Job&gt; gives Job.
    /// </summary>
    public static Type[] GetInheritedGenericTypeArguments(this Type type)
    {
        for (Type? t = type; t != null; t = t.BaseType)
            if (t.IsGenericType)
                return t.GenericTypeArguments;
        return Type.EmptyTypes;
    }

    public static bool ContainsInheritedGenericType(this Type type, Type argument) =>
        GetInheritedGenericTypeArguments(type).Contains(argument);

    public static bool HasAttribute<T>(this Type type) where T : Attribute => type.GetCustomAttribute<T>() != null;

    public static bool HasProperty(this Type type, string name) => type.GetProperty(name) != null;

    public static string? GetCaptionOrNull(this Type type, bool inherit = true) => type.GetCustomAttribute<Caption>(inherit)?.Text;

    /// <summary>
    /// The type's Caption text, or "" when it has none.
    /// </summary>
    public static string GetCaption(this Type type, bool inherit = true) => GetCaptionOrNull(type, inherit) ?? "";

    /// <summary>
    /// The Caption text of an enum member, or its name when it has none.
    /// </summary>
    public static string GetCaption(this Enum value) =>
        value.GetType().GetField(value.ToString())?.GetCustomAttribute<Caption>()?.Text ?? value.ToString();

    private static readonly Type[] _ordinalTypes =
        [typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong)];

    public static bool IsOrdinal(this Type type) => _ordinalTypes.Contains(type);

    public static bool IsFloatingPoint(this Type type) => type == typeof(float) || type == typeof(double) || type == typeof(decimal);

    public static bool IsNumeric(this Type type) => IsOrdinal(type) || IsFloatingPoint(type);

    public static object? GetDefault(this Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

    public static T? GetDefault<T>() => default;

    public static bool IsDefault(this Type type, object? value) => value == null || value.Equals(GetDefault(type));

    /// <summary>
    /// Converts a value, such as one read from JSON, to the given type: null gives the type's
    /// default, enums come from names or numbers, arrays element by element, byte arrays from
    /// base 64, and the rest through IConvertible or the type's converter.
    /// </summary>
    public static object? ChangeType(this object? value, Type type)
    {
        if (value == null)
            return GetDefault(type);
        // A filter constant, sub-query or custom value stands in for the value and is kept as is.
        if (type.IsInstanceOfType(value) || value is FilterConstant or ISubQuery or CustomFilterValue)
            return value;
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target.IsEnum)
            return value is string name ? Enum.Parse(target, name) : Enum.ToObject(target, value);
        if (target == typeof(byte[]) && value is string base64)
            return Convert.FromBase64String(base64);
        if (target.IsArray && value is IEnumerable items && value is not string)
        {
            var element = target.GetElementType()!;
            var values = items.Cast<object?>().Select(x => ChangeType(x, element)).ToArray();
            var result = Array.CreateInstance(element, values.Length);
            for (var i = 0; i < values.Length; i++)
                result.SetValue(values[i], i);
            return result;
        }
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        return TypeDescriptor.GetConverter(target).ConvertFrom(null, CultureInfo.InvariantCulture, value);
    }

    public static T? ChangeType<T>(this object? value) => ChangeType(value, typeof(T)) is T result ? result : default;

    /// <summary>
    /// Starts closing an open generic type over type arguments found through its interfaces.
    /// </summary>
    public static GenericTypeBuilder BuildGenericType(Type definition) => new(definition);

    /// <summary>
    /// Collects the type arguments of an open generic type. AddInterface binds the parameters
    /// that the type passes to one of its interfaces; AddInterfaceFrom fills still unbound
    /// parameters, in order, with the arguments that another type gives that interface.
    /// </summary>
    public class GenericTypeBuilder
    {
        private readonly Type _definition;
        private readonly Type?[] _arguments;

        public GenericTypeBuilder(Type definition)
        {
            _definition = definition;
            _arguments = new Type?[definition.GetGenericArguments().Length];
        }

        /// <summary>
        /// Where the type implements interfaceType&lt;...&gt; with its own parameters, binds those
        /// parameters to the given arguments, so SaveEvent&lt;T&gt; with IEntityEvent&lt;&gt; and Job
        /// binds T to Job.
        /// </summary>
        public GenericTypeBuilder AddInterface(Type interfaceType, params Type[] arguments)
        {
            var implemented = _definition.GetInterfaceDefinition(interfaceType)?.GetGenericArguments() ?? [];
            for (var i = 0; i < implemented.Length && i < arguments.Length; i++)
                if (implemented[i].IsGenericParameter && implemented[i].DeclaringType == _definition)
                    _arguments[implemented[i].GenericParameterPosition] = arguments[i];
            return this;
        }

        public GenericTypeBuilder AddInterfaceFrom(Type interfaceType, Type from)
        {
            var arguments = from.GetInterfaceDefinition(interfaceType)?.GenericTypeArguments ?? [];
            for (var i = 0; i < _arguments.Length && i < arguments.Length; i++)
                _arguments[i] ??= arguments[i];
            return this;
        }

        /// <summary>
        /// False, with the definition itself, when a parameter is unbound or an argument breaks its
        /// constraints.
        /// </summary>
        public bool TryBuild(out Type type)
        {
            type = _definition;
            if (_arguments.Any(x => x == null))
                return false;
            try
            {
                type = _definition.MakeGenericType(_arguments!);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
