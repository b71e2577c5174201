/*
 * Shows enum values as text: a DescriptionAttribute on the member wins, and otherwise the member
 * name goes through SplitCamelCase; null or non-enum input gives an empty string.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Markup;
using ObmeLor.Core;

namespace ObmeLor.WPF;

public class EnumToStringConverter : AbstractConverter<object, string>
{
    private string GetDescription(Type enumType, object enumValue)
    {
        if (enumValue == null)
            return string.Empty;
            
        // A value whose text names no member, such as an undefined number, finds no field and
        // falls back to the name below.
        var field = enumType.GetField($"{enumValue}");
        if (field?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).FirstOrDefault() is System.ComponentModel.DescriptionAttribute attr)
            return attr.Description;

        return $"{enumValue}".SplitCamelCase() ?? "";
    }
    
    public override string Convert(object value)
    {
        if (value == null)
            return string.Empty;
            
        Type t = value.GetType();
        if (!t.IsEnum)
            return string.Empty;
            
        return GetDescription(t, value);
    }
}
