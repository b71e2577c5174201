using System.ComponentModel;
using System.Reflection;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Converters;

public static class EnumUtils
{
    /// <summary>
    /// The value with its Description attribute's text, or else its name split into words.
    /// </summary>
    public static EnumDescription ToDescription(this Enum value) => new()
    {
        Value = value,
        Description = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description
                      ?? value.ToString().SplitCamelCase()
    };

    /// <summary>
    /// Every value of the enum type, described as ToDescription does.
    /// </summary>
    public static IEnumerable<EnumDescription> ToDescriptions(Type type) =>
        Enum.GetValues(type).Cast<Enum>().Select(x => x.ToDescription());
}
