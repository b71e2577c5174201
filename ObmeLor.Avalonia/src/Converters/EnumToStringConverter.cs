/*
 * EnumDescription pairs an enum value with its display text and help text, and its ToString shows
 * the Description. The converter turns an enum into its ToDescription text. Converting back
 * expects an EnumDescription and returns the enum value it holds.
 */
using System;
using System.Globalization;
using System.Reflection;
using Avalonia.Data.Converters;

namespace ObmeLor.Avalonia.Converters;

public record EnumDescription
{
    public object Value { get; set; }
    public string Description { get; set; }
    public string Help { get; set; }
    
    public override string ToString() => Description;
}

public class EnumToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null)
        {
            // A null value shows as an empty string.
            return "";
        }

        if (value.GetType().IsEnum)
        {
            return ((Enum) value).ToDescription();
        }
        else
        {
            // Any non-enum value throws instead of being shown.
            throw new ArgumentException("Convert:Value must be an enum.");
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null)
        {
            // For a value-type target, a null value becomes that type's default instance, so an
            // enum target gets its zero value.
            if (targetType.GetTypeInfo().IsValueType)
            {
                return Activator.CreateInstance(targetType);
            }
            else
            {
                return null;
            }
        }

        if (value is EnumDescription description)
        {
            // The stored Value is returned without any check against targetType.
            return description.Value;
        }
        else
        {
            throw new ArgumentException("ConvertBack:EnumDescription must be an enum.");
        }
    }
}
