using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;

namespace ObmeLor.WPF;

/// <summary>
/// Provides a XAML markup extension that returns the values of a specified enumeration type as an enumerable
/// collection.
/// </summary>
/// <remarks>Use this markup extension in XAML to bind or display all possible values of an enumeration type,
/// such as in ComboBox controls. The extension returns an IEnumerable pairing each value's number with its
/// name split into words, which can be used directly with data binding.</remarks>
public class EnumFormatterExtension : MarkupExtension
{
    private readonly Type _type;

    public EnumFormatterExtension(Type type)
    {
        _type = type;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The cast to int throws for enums whose underlying type is not int. Names are split at
        // camel-case boundaries for display.
        return from e in Enum.GetValues(_type).Cast<object>() select new KeyValuePair<int, string>((int)e, $"{e}".SplitCamelCase());
    }
}
